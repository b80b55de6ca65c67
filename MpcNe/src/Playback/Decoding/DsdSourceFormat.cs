/*
 * Labels for DSD sources: a DSD multiplier is a multiple of 44.1 kHz at one bit per sample.
 */
namespace MpcNe.Playback.Decoding;

public static class DsdSourceFormat
{
    private const int BaseRateHz = 44100;

    /// <summary>
    /// The raw 1-bit rate in MHz, cut (not rounded) to one decimal as DSD rates are usually named:
    /// 64 gives "2.8", 128 "5.6", 256 "11.2", 512 "22.5"; then the unit.
    /// </summary>
    public static string FormatRawRateLabel(int multiplier, string mhzUnit)
    {
        double mhz = Math.Floor((double)multiplier * BaseRateHz / 100_000) / 10;
        return $"{mhz:0.0}{mhzUnit}";
    }
}
