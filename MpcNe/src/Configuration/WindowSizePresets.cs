/*
 * Preset window scales as percentages from 50 to 200, with a one-pixel tolerance for matching
 * sizes.
 */
namespace MpcNe.Configuration;

public sealed record WindowSizeScale(int Percent);

public static class WindowSizePresets
{
    public const double SizeMatchTolerancePx = 1.0;

    public static readonly WindowSizeScale[] Scales =
    [
        new(50),
        new(100),
        new(150),
        new(200),
    ];
}
