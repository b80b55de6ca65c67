using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

// Turns a DVD .IFO into a playable movie: finds the VIDEO_TS VOB files of the
// title set it describes, and builds the concat protocol URL that
// avformat_open_input accepts in place of a regular file path.
//
// Both IFO layouts are read:
//   VIDEO_TS.IFO  ("DVDVIDEO-VMG")  the disc's video manager: lists every title set.
//   VTS_XX_0.IFO  ("DVDVIDEO-VTS")  one title set's own description.
//
// Menu title sets hold video only, so a title set that declares audio is
// preferred over one that merely has VOBs.
public sealed class DvdVobSet
{
    const string IfoExtension = ".ifo";
    const string VideoManagerIdentifier = "DVDVIDEO-VMG";
    const string TitleSetIdentifier = "DVDVIDEO-VTS";
    const int IdentifierLength = 12;
    // Both structures address their contents in 2 KiB sectors.
    const int TitleTableSectorFieldOffset = 0xC4;
    const int TitleTableHeaderBytes = 8;
    const int TitleEntryBytes = 12;
    const int TitleEntryTitleSetNumberOffset = 6;
    // Audio stream count byte in a title set IFO. See DeclaresAudio.
    const int TitleSetAudioStreamCountOffset = 0x203;
    const int FirstVobNumber = 1;
    const int LastVobNumber = 9;
    const int MinTitleSetNumber = 1;
    const int MaxTitleSetNumber = 99;

    public const string DiscIfoFileName = "VIDEO_TS.IFO";
    const string VobFileNameFormat = "VTS_{0:D2}_{1}.VOB";
    const string TitleSetIfoNameFormat = "VTS_{0:D2}_0.IFO";
    const string TitleSetIfoPrefix = "VTS_";
    const string TitleSetIfoSuffix = "_0";
    const int TitleSetNumberDigits = 2;

    internal const string ConcatProtocolPrefix = "concat:";
    internal const char ConcatSeparatorChar = '|';
    static readonly string ConcatSeparator = ConcatSeparatorChar.ToString();

    const string LogTag = "[DiagDvdVobSet]";

    static readonly IfoContents NotDvd = new(false, Array.Empty<int>());

    public string IfoPath { get; }
    public int TitleSetNumber { get; }
    public IReadOnlyList<string> VobPaths { get; }
    public string ConcatUrl { get; }

    DvdVobSet(string ifoPath, int titleSetNumber, IReadOnlyList<string> vobPaths)
    {
        IfoPath = ifoPath;
        TitleSetNumber = titleSetNumber;
        VobPaths = vobPaths;
        ConcatUrl = ConcatProtocolPrefix + string.Join(ConcatSeparator, vobPaths);
    }

    public static DvdVobSet? TryResolve(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (!string.Equals(Path.GetExtension(path), IfoExtension, StringComparison.OrdinalIgnoreCase))
        {
            // Only an IFO carries a title table.
            return null;
        }

        try
        {
            string ifoPath = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(ifoPath);
            if (string.IsNullOrEmpty(directory)) return null;

            IfoContents contents = ReadIfo(ifoPath);
            if (contents.TitleSets.Count == 0) return null;

            // Pick the first title set that has VOBs and declares audio; failing
            // that, the first one that has VOBs at all.
            TitleSetContents? defaultCandidate = null;
            foreach (int number in contents.TitleSets)
            {
                TitleSetContents titleSet = InspectTitleSet(directory, number);
                if (titleSet.VobPaths.Count == 0) continue;
                if (titleSet.DeclaresAudio) return Build(ifoPath, titleSet);
                defaultCandidate ??= titleSet;
            }

            if (defaultCandidate is { VobPaths.Count: > 0 } fallback) return Build(ifoPath, fallback);

            AsioDiagnosticLog.Line($"{LogTag} no playable title set for '{ifoPath}'");
            return null;
        }
        catch (Exception exception)
        {
            AsioDiagnosticLog.Line($"{LogTag} resolve failed: {exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    static DvdVobSet Build(string ifoPath, TitleSetContents titleSet)
    {
        var vobSet = new DvdVobSet(ifoPath, titleSet.TitleSetNumber, titleSet.VobPaths);
        AsioDiagnosticLog.Line(
            $"{LogTag} resolved ifo={Path.GetFileName(ifoPath)} titleSet={titleSet.TitleSetNumber} " +
            $"vobs={titleSet.VobPaths.Count} audio={titleSet.DeclaresAudio} " +
            $"totalSectors={TotalSectors(titleSet.VobPaths)}");
        return vobSet;
    }

    // The VOBs belonging to one title set: VTS_XX_1 through VTS_XX_9, stopping
    // at the first missing file. Every VOB must be a whole number of 2 KiB
    // sectors; a misaligned or empty one empties the set.
    static TitleSetContents InspectTitleSet(string directory, int titleSetNumber)
    {
        var vobPaths = new List<string>(LastVobNumber - FirstVobNumber + 1);
        for (int vobNumber = FirstVobNumber; vobNumber <= LastVobNumber; vobNumber++)
        {
            string vobPath = Path.Combine(directory, string.Format(
                CultureInfo.InvariantCulture, VobFileNameFormat, titleSetNumber, vobNumber));
            var info = new FileInfo(vobPath);
            if (!info.Exists) break;

            // A misaligned VOB is excluded; the set is not built from it.
            if (info.Length == 0 || info.Length % VobNavigationTimeline.SectorSizeBytes != 0L)
            {
                AsioDiagnosticLog.Line($"{LogTag} not a whole number of sectors: {Path.GetFileName(vobPath)} size={info.Length}");
                vobPaths.Clear();
                break;
            }

            vobPaths.Add(vobPath);
        }

        // Only a title set with VOBs is checked for declared audio.
        bool declaresAudio = vobPaths.Count > 0 &&
                             DeclaresAudio(BuildTitleSetIfoPath(directory, titleSetNumber));

        return new TitleSetContents(titleSetNumber, vobPaths, declaresAudio);
    }

    public static IReadOnlyList<string> ResolveDiscTitleSetIfoPaths(string discIfoPath)
    {
        IfoContents contents = ReadIfo(discIfoPath);
        if (!contents.IsDisc || contents.TitleSets.Count == 0) return Array.Empty<string>();

        string? directory = Path.GetDirectoryName(Path.GetFullPath(discIfoPath));
        if (string.IsNullOrEmpty(directory)) return Array.Empty<string>();

        var result = new List<string>();
        foreach (int number in contents.TitleSets)
        {
            TitleSetContents titleSet = InspectTitleSet(directory, number);
            if (titleSet.VobPaths.Count != 0 && titleSet.DeclaresAudio)
                result.Add(BuildTitleSetIfoPath(directory, number));
        }
        return result;
    }

    readonly record struct TitleSetContents(
        int TitleSetNumber,
        List<string> VobPaths,
        bool DeclaresAudio);

    static long TotalSectors(IReadOnlyList<string> vobPaths)
    {
        long total = 0;
        foreach (string vobPath in vobPaths) total += new FileInfo(vobPath).Length / VobNavigationTimeline.SectorSizeBytes;
        return total;
    }

    public static IfoContents ReadIfo(string ifoPath)
    {
        if (string.IsNullOrEmpty(ifoPath)) return NotDvd;
        if (!string.Equals(Path.GetExtension(ifoPath), IfoExtension, StringComparison.OrdinalIgnoreCase))
            return NotDvd;

        try
        {
            using var stream = new FileStream(
                ifoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: VobNavigationTimeline.SectorSizeBytes, FileOptions.SequentialScan);
            var sector = new byte[VobNavigationTimeline.SectorSizeBytes];

            if (!TryReadAt(stream, 0, sector)) return NotDvd;

            string identifier = Encoding.ASCII.GetString(sector, 0, IdentifierLength);
            if (identifier == TitleSetIdentifier)
            {
                // A title set IFO names its own number: VTS_XX_0.IFO. A name that
                // does not parse or lies outside 1-99 yields no title set.
                int number = ParseTitleSetNumberFromFileName(
                    Path.GetFileNameWithoutExtension(ifoPath));
                return new IfoContents(
                    IsDisc: false,
                    IsTitleSetNumberInRange(number) ? new[] { number } : Array.Empty<int>());
            }

            if (identifier != VideoManagerIdentifier)
            {
                AsioDiagnosticLog.Line($"{LogTag} not a DVD IFO: identifier=[{identifier}]");
                return NotDvd;
            }

            // The title table's sector is a big-endian uint32 at byte 0xC4; the
            // table leads with a big-endian uint16 title count, followed by
            // 12-byte entries from byte 8.
            long titleTableSector = BinaryPrimitives.ReadUInt32BigEndian(sector.AsSpan(TitleTableSectorFieldOffset));
            if (!TryReadAt(stream, titleTableSector * VobNavigationTimeline.SectorSizeBytes, sector))
            {
                AsioDiagnosticLog.Line($"{LogTag} title table sector {titleTableSector} is outside the IFO");
                return NotDvd;
            }

            int titleCount = BinaryPrimitives.ReadUInt16BigEndian(sector);
            var titleSets = new List<int>();
            for (int index = 0; index < titleCount; index++)
            {
                // Only entries within the table's first sector are read.
                int offset = TitleTableHeaderBytes + index * TitleEntryBytes;
                if (offset + TitleEntryBytes > sector.Length) break;

                int titleSet = sector[offset + TitleEntryTitleSetNumberOffset];
                if (IsTitleSetNumberInRange(titleSet) && !titleSets.Contains(titleSet)) titleSets.Add(titleSet);
            }

            AsioDiagnosticLog.Line($"{LogTag} video manager: titles={titleCount} titleSets=[{string.Join(",", titleSets)}]");
            return new IfoContents(IsDisc: true, titleSets);
        }
        catch (Exception exception)
        {
            AsioDiagnosticLog.Line($"{LogTag} title table read failed: {exception.GetType().Name}: {exception.Message}");
            return NotDvd;
        }
    }

    // A title set IFO declares audio when its audio stream count byte is
    // nonzero. An unreadable file, or one that is not a title set IFO, counts
    // as declaring audio.
    static bool DeclaresAudio(string titleSetIfoPath)
    {
        try
        {
            using var stream = new FileStream(
                titleSetIfoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: VobNavigationTimeline.SectorSizeBytes, FileOptions.SequentialScan);
            var sector = new byte[VobNavigationTimeline.SectorSizeBytes];
            if (!TryReadAt(stream, 0, sector)) return true;
            if (Encoding.ASCII.GetString(sector, 0, IdentifierLength) != TitleSetIdentifier) return true;

            return sector[TitleSetAudioStreamCountOffset] > 0;
        }
        catch (Exception exception)
        {
            AsioDiagnosticLog.Line($"{LogTag} audio stream count read failed: {exception.GetType().Name}: {exception.Message}");
            return true;
        }
    }

    public static int GetTitleSetNumberFromIfoName(string path)
    {
        if (string.IsNullOrEmpty(path)) return 0;
        if (!string.Equals(Path.GetExtension(path), IfoExtension, StringComparison.OrdinalIgnoreCase)) return 0;
        int number = ParseTitleSetNumberFromFileName(Path.GetFileNameWithoutExtension(path), logUnexpected: false);
        return IsTitleSetNumberInRange(number) ? number : 0;
    }

    public static string BuildTitleSetIfoPath(string directory, int titleSetNumber) =>
        Path.Combine(directory, string.Format(
            CultureInfo.InvariantCulture, TitleSetIfoNameFormat, titleSetNumber));

    static bool IsTitleSetNumberInRange(int titleSetNumber) =>
        titleSetNumber is >= MinTitleSetNumber and <= MaxTitleSetNumber;

    public readonly record struct IfoContents(bool IsDisc, IReadOnlyList<int> TitleSets);

    // The two digits following "VTS_" in a VTS_XX_0 file name; 0 when the name
    // does not have that form.
    static int ParseTitleSetNumberFromFileName(string fileName, bool logUnexpected = true)
    {
        if (!fileName.StartsWith(TitleSetIfoPrefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(TitleSetIfoSuffix, StringComparison.OrdinalIgnoreCase) ||
            fileName.Length != TitleSetIfoPrefix.Length + TitleSetNumberDigits + TitleSetIfoSuffix.Length)
        {
            if (logUnexpected) AsioDiagnosticLog.Line($"{LogTag} unexpected title set IFO name: [{fileName}]");
            return 0;
        }

        return int.TryParse(
            fileName.AsSpan(TitleSetIfoPrefix.Length, TitleSetNumberDigits),
            NumberStyles.None, CultureInfo.InvariantCulture,
            out int number)
            ? number
            : 0;
    }

    // Fills the buffer from the given offset; false when that range lies
    // outside the file.
    static bool TryReadAt(FileStream stream, long offset, byte[] buffer)
    {
        if (offset < 0 || offset + buffer.Length > stream.Length) return false;
        stream.Seek(offset, SeekOrigin.Begin);
        stream.ReadExactly(buffer, 0, buffer.Length);
        return true;
    }
}
