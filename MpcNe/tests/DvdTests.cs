/*
 * Builds small DVD structures on disk and checks DvdVobSet and VobNavigationTimeline against them.
 * WriteDiscIfo writes a disc IFO that lists title set numbers. WriteTitleSet writes one IFO per
 * title set, carrying an audio flag byte, plus zero-filled VOB files of chosen sizes. TryResolve
 * is then expected to pick a title set that has audio and whose VOBs are all whole sectors.
 * NavSector builds single NAV pack sectors; the timeline tests write VOBs from them and read
 * durations back once the background walk has finished. Each test works in a fresh temp folder
 * from NewDir.
 */
using System.Buffers.Binary;
using System.Text;
using MpcNe.Playback.Decoding;

namespace MpcNe.Tests;

public class DvdTests
{
    /// <summary>
    /// Size in bytes of one DVD sector. VOB sizes in these tests are multiples of it, or
    /// deliberately one byte over.
    /// </summary>
    private const int Sector = 2048;

    /// <summary>
    /// A GUID in the name gives each call its own folder, so tests running in parallel never share
    /// files.
    /// </summary>
    private static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mpcne-dvd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes two sectors: a signature at the start, the title set count at the start of the second
    /// sector, then one 12-byte record per title set.
    /// </summary>
    private static void WriteDiscIfo(string dir, params int[] titleSets)
    {
        var ifo = new byte[2 * Sector];
        Encoding.ASCII.GetBytes("DVDVIDEO-VMG").CopyTo(ifo, 0);
        BinaryPrimitives.WriteUInt32BigEndian(ifo.AsSpan(0xC4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(ifo.AsSpan(Sector), (ushort)titleSets.Length);
        for (int i = 0; i < titleSets.Length; i++)
        {
            // Each record's title set number sits at byte 6 of its record. For titleSets (1, 2)
            // that is byte 2062 holding 1 and byte 2074 holding 2.
            ifo[Sector + 8 + i * 12 + 6] = (byte)titleSets[i];
        }
        File.WriteAllBytes(Path.Combine(dir, DvdVobSet.DiscIfoFileName), ifo);
    }

    /// <summary>
    /// Names the VOBs VTS_NN_1.VOB, VTS_NN_2.VOB and so on, in the order of vobSizes, so number 2
    /// with two sizes gives VTS_02_1.VOB and VTS_02_2.VOB.
    /// </summary>
    private static void WriteTitleSet(string dir, int number, bool audio, params int[] vobSizes)
    {
        var ifo = new byte[Sector];
        Encoding.ASCII.GetBytes("DVDVIDEO-VTS").CopyTo(ifo, 0);
        // TryResolve is expected to read this byte as the title set's audio flag.
        ifo[0x203] = (byte)(audio ? 1 : 0);
        File.WriteAllBytes(DvdVobSet.BuildTitleSetIfoPath(dir, number), ifo);
        for (int i = 0; i < vobSizes.Length; i++)
        {
            File.WriteAllBytes(Path.Combine(dir, $"VTS_{number:D2}_{i + 1}.VOB"), new byte[vobSizes[i]]);
        }
    }

    [Fact]
    public void DiscIfoResolvesToTheTitleSetThatDeclaresAudio()
    {
        var dir = NewDir();
        WriteDiscIfo(dir, 1, 2);
        WriteTitleSet(dir, 1, audio: false, Sector);
        // Title set 2 has two VOBs of 4096 and 2048 bytes, both whole sectors, so both are
        // expected in VobPaths.
        WriteTitleSet(dir, 2, audio: true, 2 * Sector, Sector);

        var set = DvdVobSet.TryResolve(Path.Combine(dir, DvdVobSet.DiscIfoFileName));

        Assert.NotNull(set);
        Assert.Equal(2, set!.TitleSetNumber);
        Assert.Equal(2, set.VobPaths.Count);
        // The concat URL is the VOB paths in order, joined by "|" after a "concat:" prefix.
        Assert.Equal("concat:" + string.Join("|", set.VobPaths), set.ConcatUrl);
    }

    [Fact]
    public void MisalignedVobsAndForeignFilesResolveToNothingPlayable()
    {
        var dir = NewDir();
        WriteDiscIfo(dir, 1, 2);
        WriteTitleSet(dir, 1, audio: true, Sector, Sector + 1);
        WriteTitleSet(dir, 2, audio: false, Sector);

        // Title set 1's second VOB is not whole sectors, which empties the set; 2 has no audio but is all there is.
        var set = DvdVobSet.TryResolve(Path.Combine(dir, DvdVobSet.DiscIfoFileName));
        Assert.Equal(2, set!.TitleSetNumber);

        // Rewriting title set 2's only VOB to 2049 bytes leaves no title set with whole-sector
        // VOBs, so resolving now yields null.
        File.WriteAllBytes(Path.Combine(dir, "VTS_02_1.VOB"), new byte[Sector + 1]);
        Assert.Null(DvdVobSet.TryResolve(Path.Combine(dir, DvdVobSet.DiscIfoFileName)));

        var notIfo = Path.Combine(dir, "OTHER.IFO");
        // An all-zero file lacks the IFO signature, so it is neither a disc IFO nor resolvable.
        File.WriteAllBytes(notIfo, new byte[Sector]);
        Assert.Null(DvdVobSet.TryResolve(notIfo));
        Assert.False(DvdVobSet.ReadIfo(notIfo).IsDisc);
        // Passing a VOB instead of an IFO is expected to resolve to nothing.
        Assert.Null(DvdVobSet.TryResolve(Path.Combine(dir, "VTS_01_1.VOB")));
    }

    // One NAV pack: pack header, system header, PCI and DSI private-stream-2 packets filling the sector.
    private static byte[] NavSector(uint lbn, uint startPtm, uint endPtm, uint vobuEndAddress)
    {
        // The PCI packet starts at byte 38: a 14-byte pack header, then the system header at 14
        // whose length field of 18 counts the bytes after its own 6-byte start code and length.
        var s = new byte[Sector];
        BinaryPrimitives.WriteUInt32BigEndian(s, 0x000001BA);
        s[4] = 0x44;
        s[13] = 0xF8;
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(14), 0x000001BB);
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(18), 18);
        int pci = 38;
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(pci), 0x000001BF);
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(pci + 4), 980);
        s[pci + 6] = 0x00;
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(pci + 7), lbn);
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(pci + 7 + 12), startPtm);
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(pci + 7 + 16), endPtm);
        // DSI starts at 38 + 6 + 980 = 1024, and its length of 1018 ends it at 1024 + 6 + 1018 =
        // 2048, exactly one sector.
        int dsi = pci + 6 + 980;
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(dsi), 0x000001BF);
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(dsi + 4), 1018);
        s[dsi + 6] = 0x01;
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(dsi + 7 + 4), lbn);
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(dsi + 7 + 8), vobuEndAddress);
        return s;
    }

    [Fact]
    public void NavigationTimelineJoinsAPtmDiscontinuityIntoOneClock()
    {
        var dir = NewDir();
        var vob = Path.Combine(dir, "VTS_01_1.VOB");
        using (var file = File.Create(vob))
        {
            // Three two-sector VOBUs of 0.5 s; the third restarts its clock at 10 s.
            file.Write(NavSector(0, 0, 45000, 1));
            file.Write(new byte[Sector]);
            file.Write(NavSector(2, 45000, 90000, 1));
            file.Write(new byte[Sector]);
            // 900000 is 10 s, so a plain end-minus-start would give 9.5 s. The expected 1.5 s
            // shows the three 0.5 s VOBUs are added up instead.
            file.Write(NavSector(4, 900000, 945000, 1));
            file.Write(new byte[Sector]);
        }

        using var timeline = VobNavigationTimeline.TryStart([vob]);
        Assert.NotNull(timeline);

        // The walk runs in the background; wait for it to reach the end.
        SpinWait.SpinUntil(() => timeline!.DurationFrom(0) == TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(20));
        Assert.Equal(TimeSpan.FromSeconds(1.5), timeline!.DurationFrom(0));
        // Starting from 0.5 s skips the first VOBU, leaving two of 0.5 s each.
        Assert.Equal(TimeSpan.FromSeconds(1), timeline!.DurationFrom(0.5));
    }

    [Fact]
    public void NavigationTimelineIsNotDetectedWithoutPackOrNavPack()
    {
        var dir = NewDir();
        var plain = Path.Combine(dir, "plain.VOB");
        // Two zero sectors have no pack start code, so no timeline starts.
        File.WriteAllBytes(plain, new byte[2 * Sector]);
        Assert.Null(VobNavigationTimeline.TryStart([plain]));

        var packOnly = Path.Combine(dir, "pack.VOB");
        var sector = new byte[Sector];
        BinaryPrimitives.WriteUInt32BigEndian(sector, 0x000001BA);
        sector[4] = 0x44;
        // A sector with only a pack header and no NAV pack is not enough to start a timeline
        // either.
        File.WriteAllBytes(packOnly, sector);
        Assert.Null(VobNavigationTimeline.TryStart([packOnly]));
    }
}
