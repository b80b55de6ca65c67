/*
 * Holds the default cover image's file name as a compile-time constant.
 */
namespace MpcNe.Configuration;

public static class AudioWindowDefaults
{
    public const string DefaultCoverFileName = "default-cover.png";
}
