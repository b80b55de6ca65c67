/*
 * Orders strings the way a file browser orders file names: runs of digits compare by their number
 * ("track 2" before "track 10"), the rest compares without regard to case.
 */
namespace MpcNe.Playlist;

public sealed class NaturalStringComparer : IComparer<string?>
{
    public static NaturalStringComparer Instance { get; } = new();

    private NaturalStringComparer()
    {
    }

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }
        if (x is null)
        {
            return -1;
        }
        if (y is null)
        {
            return 1;
        }

        int i = 0;
        int j = 0;
        // Numbers equal in value but written with other leading zeros ("02" / "2") are ordered by
        // the zeros only when nothing else tells the strings apart.
        int zeroTieBreak = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int xStart = i;
                int yStart = j;
                while (i < x.Length && char.IsAsciiDigit(x[i]))
                {
                    i++;
                }
                while (j < y.Length && char.IsAsciiDigit(y[j]))
                {
                    j++;
                }
                int xSignificant = xStart;
                while (xSignificant < i - 1 && x[xSignificant] == '0')
                {
                    xSignificant++;
                }
                int ySignificant = yStart;
                while (ySignificant < j - 1 && y[ySignificant] == '0')
                {
                    ySignificant++;
                }

                int xDigits = i - xSignificant;
                int yDigits = j - ySignificant;
                if (xDigits != yDigits)
                {
                    return xDigits < yDigits ? -1 : 1;
                }
                int numeric = string.CompareOrdinal(x, xSignificant, y, ySignificant, xDigits);
                if (numeric != 0)
                {
                    return numeric;
                }
                if (zeroTieBreak == 0)
                {
                    zeroTieBreak = (i - xStart).CompareTo(j - yStart);
                }
                continue;
            }

            char cx = char.ToUpperInvariant(x[i]);
            char cy = char.ToUpperInvariant(y[j]);
            if (cx != cy)
            {
                return cx < cy ? -1 : 1;
            }
            i++;
            j++;
        }

        if (i < x.Length || j < y.Length)
        {
            return i < x.Length ? 1 : -1;
        }
        return zeroTieBreak != 0 ? zeroTieBreak : string.CompareOrdinal(x, y);
    }
}
