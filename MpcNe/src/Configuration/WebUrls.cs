/*
 * Web link constants, where ReadMeRequirements is ReadMe plus a fragment for its requirements
 * section.
 */
namespace MpcNe.Configuration;

public static class WebUrls
{
    public const string Website = "https://zaltalor.example/";

    public const string ReadMe = "https://zaltalor.example/software/MPC-NE_ReadMe.html";

    public const string ReadMeRequirements = ReadMe + "#requirements";
}
