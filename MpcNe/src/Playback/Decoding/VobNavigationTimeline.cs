using System.Buffers.Binary;
using System.Diagnostics;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// DVD-Video program-time (PTM) resolver. A .VOB is an MPEG-2 program stream, and every
/// Video-Object Unit (VOBU) starts with a navigation pack (NAV: PCI + DSI) that carries
/// the VOBU's 90 kHz start and end PTM.
/// </summary>
/// <remarks>
/// A background walk follows the NAV chain from VOBU to VOBU and builds segment and VOBU
/// indexes. Wherever one VOBU's start does not continue the previous VOBU's end, a new
/// segment begins whose offset maps the raw timestamps onto one continuous clock. Packets
/// are shifted by the offset of the segment that covers their byte position, and seeks are
/// translated into byte seeks to the matching VOBU.
/// </remarks>
public sealed class VobNavigationTimeline : IDisposable
{
    internal const int SectorSizeBytes = 2048;
    private const int NavSearchLimitSectors = 1024;   // bounded scan for the first NAV pack
    private const long DiscontinuityToleranceTicks = PtmClockHz / 1000; // 1 ms = 90 ticks
    private const int PtmClockHz = 90000;             // MPEG-2 program-time base: 90 kHz
    private const int FrontierWaitSliceMs = 50;       // wait granularity for reader threads against the background walk
    private const uint PackStartCode = 0x000001BA;    // MPEG-PS pack header at sector start
    private const uint SystemHeaderStartCode = 0x000001BB; // system header follows the pack header
    private const uint PrivateStream2StartCode = 0x000001BF; // DVD NAV packs ride here: substream 0 = PCI, 1 = DSI
    private const int PackMarkerByteIndex = 4;
    private const int PackMarkerShift = 6;            // top 2 bits of byte 4 are the fixed '01' MPEG-2 marker
    private const int Mpeg2PackMarker = 0b01;
    private const int PackStuffingByteIndex = 13;
    private const int PackStuffingLengthMask = 0b111;
    private const int PackHeaderLengthWithoutStuffing = 14;
    private const int StartCodeLength = 0x04;         // 4
    private const int HeaderLengthFieldLength = 0x02;  // 2
    private const int SubstreamIdLength = 0x01;        // 1
    private const byte PciSubstreamId = 0x00;
    private const byte DsiSubstreamId = 0x01;
    private const int PciLbnOffset = 0x00;
    private const int PciStartPtmOffset = 0x0C;        // 12
    private const int PciEndPtmOffset = 0x10;          // 16
    private const int PciRequiredBytes = 0x14;         // 20
    private const int DsiLbnOffset = 0x04;
    private const int DsiVobuEndAddressOffset = 0x08;
    private const int DsiRequiredBytes = 0x0C;         // 12

    private static readonly AVRational PtmTimeBase = new() { num = 1, den = PtmClockHz }; // 1/PtmClockHz = 1/90000 s per unit
    private static readonly TimeSpan DisposeWaitTimeout = TimeSpan.FromSeconds(2);

    private readonly IReadOnlyList<string> _paths;
    private readonly long _firstNavSector;
    private readonly Task _walkTask;
    private readonly CancellationTokenSource _walkCts = new();
    private readonly object _lock = new();
    private readonly List<Segment> _segments = [];
    private readonly List<VobuEntry> _vobus = [];     // ordered by ContinuousStartTicks, strictly increasing
    private long _frontierBytes;                       // bytes known through the end of the last walked VOBU
    private long _firstStartPtm;                       // first VOBU's raw start — walked-span baseline
    private long _lastEndPtm;                          // last VOBU's raw end
    private long _lastOffsetTicks;                     // walk offset of the most recent segment
    private bool _walkEnded;
    private bool _stopRequested;
    private int _waiterCount;
    private bool _beyondFrontierLogged;
    private bool _disposed;

    private VobNavigationTimeline(IReadOnlyList<string> paths, long firstNavSector)
    {
        _paths = paths;
        _firstNavSector = firstNavSector;
        _frontierBytes = firstNavSector * SectorSizeBytes;
        var token = _walkCts.Token;
        _walkTask = Task.Run(() => Walk(token));
    }

    /// <summary>
    /// Duration from <paramref name="containerStartSec"/> to the continuous end of the last
    /// walked VOBU, clamped at zero; null while no VOBU has been walked.
    /// </summary>
    public TimeSpan? DurationFrom(double containerStartSec)
    {
        lock (_lock)
        {
            if (_vobus.Count == 0)
            {
                return null;
            }

            var endSec = (_lastEndPtm + _lastOffsetTicks) / (double)PtmClockHz;
            return TimeSpan.FromSeconds(Math.Max(0, endSec - containerStartSec));
        }
    }

    // Continuous span from the first walked VOBU's start to the last walked VOBU's end.
    private double WalkedSpanSeconds
    {
        get
        {
            lock (_lock)
            {
                if (_vobus.Count == 0)
                {
                    return 0;
                }

                return (_lastEndPtm + _lastOffsetTicks - _firstStartPtm) / (double)PtmClockHz;
            }
        }
    }

    /// <summary>
    /// Detects a DVD-style MPEG-PS file set and starts the background walk. One sector read
    /// proves the pack start code, then a bounded scan locates the first NAV pack. Returns
    /// null for anything else, including any failure while detecting.
    /// </summary>
    public static VobNavigationTimeline? TryStart(IReadOnlyList<string> paths)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            using var reader = SectorReader.Open(paths);
            var fileSectors = reader.TotalSectors;
            if (fileSectors == 0)
            {
                return null;
            }

            var scratch = new byte[SectorSizeBytes];
            if (!reader.TryReadSector(0, scratch))
            {
                return null;
            }

            // The program stream must begin with a pack header at sector 0.
            if (BinaryPrimitives.ReadUInt32BigEndian(scratch) != PackStartCode)
            {
                return null;
            }

            var limit = Math.Min(fileSectors, NavSearchLimitSectors);
            for (long sector = 0; sector < limit; sector++)
            {
                if (sector > 0 && !reader.TryReadSector(sector, scratch))
                {
                    break;
                }

                if (TryParseNav(scratch, out _))
                {
                    AsioDiagnosticLog.Line($"[DiagVobTimeline] detected firstNavSector={sector} files={paths.Count} "
                        + $"fileSectors={fileSectors} elapsed={sw.ElapsedMilliseconds}ms");
                    return new VobNavigationTimeline(paths, sector);
                }
            }

            AsioDiagnosticLog.Line($"[DiagVobTimeline] not detected: MPEG-PS pack at sector 0 but no NAV pack "
                + $"within {limit} sectors elapsed={sw.ElapsedMilliseconds}ms");
            return null;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagVobTimeline] detection failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shifts one demuxed packet's timestamps onto the continuous PTM clock, using the offset
    /// of the segment that covers the packet's byte position. waitForWalk=false keeps the
    /// last offset for a position past the walked range; waitForWalk=true waits until the
    /// walk reaches it, ends or is stopped. Returns false only when the token was canceled
    /// during that wait.
    /// </summary>
    internal unsafe bool ApplyOffset(AVPacket* packet, AVRational streamTimeBase, ref long lastOffsetTicks,
        bool waitForWalk, string decoderLabel, CancellationToken token)
    {
        var offsetTicks = lastOffsetTicks;
        var position = packet->pos;
        if (position >= 0)
        {
            var resolution = ResolveOffsetTicks(position, waitForWalk, token,
                out var resolvedOffsetTicks, out var waitedMs);
            if (resolution == OffsetResolution.Canceled)
            {
                return false;
            }

            if (resolution == OffsetResolution.Resolved)
            {
                offsetTicks = resolvedOffsetTicks;
            }

            if (waitedMs > 0)
            {
                AsioDiagnosticLog.Line($"[DiagVobOffset] decoder={decoderLabel} waited={waitedMs}ms for the walk "
                    + $"to reach pos={position}");
            }
        }

        if (offsetTicks != lastOffsetTicks)
        {
            AsioDiagnosticLog.Line($"[DiagVobOffset] decoder={decoderLabel} "
                + $"offset={offsetTicks / (double)PtmClockHz:F4}s pos={position}");
            lastOffsetTicks = offsetTicks;
        }

        if (offsetTicks != 0)
        {
            var offset = ffmpeg.av_rescale_q(offsetTicks, PtmTimeBase, streamTimeBase);
            if (packet->pts != ffmpeg.AV_NOPTS_VALUE)
            {
                packet->pts += offset;
            }

            if (packet->dts != ffmpeg.AV_NOPTS_VALUE)
            {
                packet->dts += offset;
            }
        }

        return true;
    }

    private OffsetResolution ResolveOffsetTicks(long position, bool waitForWalk, CancellationToken token,
        out long offsetTicks, out long waitedMs)
    {
        offsetTicks = 0;
        waitedMs = 0;
        long sinceTicks = 0;
        lock (_lock)
        {
            while (position >= _frontierBytes && !_walkEnded && !_stopRequested)
            {
                if (!waitForWalk)
                {
                    return OffsetResolution.NotYetWalked;
                }

                if (token.IsCancellationRequested)
                {
                    return OffsetResolution.Canceled;
                }

                if (sinceTicks == 0)
                {
                    sinceTicks = Stopwatch.GetTimestamp();
                }

                _waiterCount++;
                try
                {
                    // finally decrement keeps token-unwind exits honest without per-exit boilerplate
                    _ = Monitor.Wait(_lock, FrontierWaitSliceMs);
                }
                finally
                {
                    _waiterCount--;
                }
            }

            if (sinceTicks != 0)
            {
                waitedMs = (long)Stopwatch.GetElapsedTime(sinceTicks).TotalMilliseconds;
            }

            if (position >= _frontierBytes && !_beyondFrontierLogged)
            {
                _beyondFrontierLogged = true;
                AsioDiagnosticLog.Line($"[DiagVobOffset] pos={position} is beyond the walked range {_frontierBytes} "
                    + $"(walkEnded={_walkEnded} stopRequested={_stopRequested}); using the last known segment");
            }

            offsetTicks = FindSegmentOffsetLocked(position);
            return OffsetResolution.Resolved;
        }
    }

    /// <summary>
    /// Byte-seeks the demuxer to the last walked VOBU that starts at or before the target
    /// timestamp, or to the file head when the target precedes every walked VOBU. On success
    /// the segment offset at that position becomes the caller's last offset.
    /// </summary>
    internal unsafe int SeekToVobu(AVFormatContext* formatContext, long targetTimestamp,
        AVRational streamTimeBase, ref long lastOffsetTicks, string decoderLabel)
    {
        var targetTicks = ffmpeg.av_rescale_q(targetTimestamp, streamTimeBase, PtmTimeBase);
        VobuEntry vobu;
        int vobuIndex;
        int vobuCount;
        long offsetTicks;
        bool beforeFirstVobu;
        bool walkEnded;
        long position;

        lock (_lock)
        {
            vobuCount = _vobus.Count;
            if (vobuCount == 0)
            {
                AsioDiagnosticLog.Line($"[DiagVobSeek] decoder={decoderLabel} target={targetTicks / (double)PtmClockHz:F3}s "
                    + $"no VOBU walked yet; seek skipped");
                return ffmpeg.AVERROR(ffmpeg.EAGAIN);
            }

            vobuIndex = FindVobuIndexLocked(targetTicks);
            vobu = _vobus[vobuIndex];
            beforeFirstVobu = targetTicks < _vobus[0].ContinuousStartTicks;
            position = beforeFirstVobu ? 0 : vobu.Sector * SectorSizeBytes;
            offsetTicks = FindSegmentOffsetLocked(position);
            walkEnded = _walkEnded;
        }

        var status = ffmpeg.av_seek_frame(formatContext, -1, position, ffmpeg.AVSEEK_FLAG_BYTE);
        if (status >= 0)
        {
            lastOffsetTicks = offsetTicks;
        }

        AsioDiagnosticLog.Line($"[DiagVobSeek] decoder={decoderLabel} target={targetTicks / (double)PtmClockHz:F3}s "
            + $"vobu=#{vobuIndex}/{vobuCount} sector={vobu.Sector} "
            + $"vobuStart={vobu.ContinuousStartTicks / (double)PtmClockHz:F3}s fileHead={beforeFirstVobu} "
            + $"byte={position} offset={offsetTicks / (double)PtmClockHz:F4}s walkEnded={walkEnded} ret={status}");
        return status;
    }

    // Last VOBU whose continuous start is at or before target; 0 when the target precedes them all.
    private int FindVobuIndexLocked(long targetTicks)
    {
        var low = 0;
        var high = _vobus.Count - 1;
        var result = 0;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (_vobus[mid].ContinuousStartTicks <= targetTicks)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result;
    }

    // Offset of the segment covering byte position; 0 before the first segment.
    private long FindSegmentOffsetLocked(long position)
    {
        var low = 0;
        var high = _segments.Count - 1;
        var result = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (_segments[mid].StartSector * SectorSizeBytes <= position)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result >= 0 ? _segments[result].OffsetTicks : 0;
    }

    private void Walk(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        var endReason = "complete"; // status tag for the [DiagVobTimeline] walk summary line
        long sumVobuTicks = 0;
        long mismatches = 0;
        long reads = 0;
        long lbnBase = 0;
        var sector = _firstNavSector;
        long total = 0;

        try
        {
            using var reader = SectorReader.Open(_paths);
            total = reader.TotalSectors;
            var buffer = new byte[SectorSizeBytes];
            while (sector < total)
            {
                token.ThrowIfCancellationRequested();
                if (!reader.TryReadSector(sector, buffer))
                {
                    endReason = $"short read at sector {sector}";
                    break;
                }

                reads++;
                if (!TryParseNav(buffer, out var nav))
                {
                    endReason = $"no NAV pack at sector {sector}";
                    break;
                }

                var isFirst = reads == 1;
                if (isFirst)
                {
                    lbnBase = nav.PciLbn - sector;
                }
                else if (nav.PciLbn != lbnBase + sector || nav.DsiLbn != lbnBase + sector)
                {
                    // PCI, DSI and the file-relative sector number must agree.
                    endReason = $"lbn mismatch at sector {sector} (pci={nav.PciLbn} dsi={nav.DsiLbn} expected={lbnBase + sector})";
                    break;
                }

                var nextSector = sector + nav.VobuEndAddress + 1;
                lock (_lock)
                {
                    if (isFirst)
                    {
                        _firstStartPtm = nav.StartPtm;
                        _segments.Add(new Segment(sector, nav.StartPtm, 0));
                    }
                    else
                    {
                        var gap = _lastEndPtm - nav.StartPtm;
                        if (Math.Abs(gap) > DiscontinuityToleranceTicks)
                        {
                            _lastOffsetTicks += gap;
                            _segments.Add(new Segment(sector, nav.StartPtm, _lastOffsetTicks));
                            AsioDiagnosticLog.Line($"[DiagVobTimeline] discontinuity #{_segments.Count - 1} sector={sector} "
                                + $"prevEnd={_lastEndPtm / (double)PtmClockHz:F4}s start={nav.StartPtm / (double)PtmClockHz:F4}s "
                                + $"offset={_lastOffsetTicks / (double)PtmClockHz:F4}s");
                        }
                        else if (gap != 0)
                        {
                            mismatches++; // small gaps/overlaps stay in the current segment
                        }
                    }

                    _vobus.Add(new VobuEntry(sector, nav.StartPtm + _lastOffsetTicks));
                    _lastEndPtm = nav.EndPtm;
                    _frontierBytes = nextSector * SectorSizeBytes;
                    if (_waiterCount > 0)
                    {
                        Monitor.PulseAll(_lock);
                    }
                }

                sumVobuTicks += (long)nav.EndPtm - nav.StartPtm;
                sector = nextSector;
            }
        }
        catch (OperationCanceledException)
        {
            endReason = "canceled";
        }
        catch (Exception ex)
        {
            endReason = $"error {ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            lock (_lock)
            {
                _walkEnded = true;
                Monitor.PulseAll(_lock); // unblock position-gated waiters at the final frontier
            }
        }

        int vobus;
        int segments;
        lock (_lock)
        {
            vobus = _vobus.Count;
            segments = _segments.Count;
        }

        AsioDiagnosticLog.Line($"[DiagVobTimeline] walk {endReason} vobus={vobus} segments={segments} "
            + $"span={WalkedSpanSeconds:F3}s sumVobu={sumVobuTicks / (double)PtmClockHz:F3}s "
            + $"smallPtmMismatches={mismatches} reads={reads} elapsed={sw.ElapsedMilliseconds}ms "
            + $"lbnBase={lbnBase} nextSector={sector} fileSectors={total}");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        lock (_lock)
        {
            _stopRequested = true;
            Monitor.PulseAll(_lock);
        }

        _walkCts.Cancel();
        if (_walkTask.Wait(DisposeWaitTimeout))
        {
            _walkCts.Dispose(); // dispose only once the walk has provably finished
        }
        else
        {
            AsioDiagnosticLog.Line($"[DiagVobTimeline] walk did not stop within {DisposeWaitTimeout.TotalMilliseconds:F0}ms after cancel");
        }
    }

    /// <summary>
    /// Parses the NAV pack at the start of a sector: MPEG-2 pack header, system header, then
    /// the private-stream-2 PCI and DSI packets. False means there is no NAV pack here.
    /// </summary>
    private static bool TryParseNav(ReadOnlySpan<byte> sector, out NavPack nav)
    {
        nav = default;
        if (!HasStartCode(sector, 0, PackStartCode))
        {
            return false;
        }

        if (sector[PackMarkerByteIndex] >> PackMarkerShift != Mpeg2PackMarker)
        {
            return false;
        }

        var position = PackHeaderLengthWithoutStuffing + (sector[PackStuffingByteIndex] & PackStuffingLengthMask);
        if (!HasStartCode(sector, position, SystemHeaderStartCode))
        {
            return false;
        }

        position = NextHeaderPosition(sector, position);
        if (!IsPrivateStream2(sector, position, PciSubstreamId))
        {
            return false;
        }

        var pciPosition = position + StartCodeLength + HeaderLengthFieldLength + SubstreamIdLength;

        position = NextHeaderPosition(sector, position);
        if (!IsPrivateStream2(sector, position, DsiSubstreamId))
        {
            return false;
        }

        var dsiPosition = position + StartCodeLength + HeaderLengthFieldLength + SubstreamIdLength;
        if (pciPosition + PciRequiredBytes > sector.Length || dsiPosition + DsiRequiredBytes > sector.Length)
        {
            return false;
        }

        nav = new NavPack(
            BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(pciPosition + PciLbnOffset)),
            BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(pciPosition + PciStartPtmOffset)),
            BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(pciPosition + PciEndPtmOffset)),
            BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(dsiPosition + DsiLbnOffset)),
            BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(dsiPosition + DsiVobuEndAddressOffset)));
        return true;
    }

    private static bool HasStartCode(ReadOnlySpan<byte> sector, int position, uint startCode)
    {
        return position >= 0
            && position + StartCodeLength <= sector.Length
            && BinaryPrimitives.ReadUInt32BigEndian(sector.Slice(position)) == startCode;
    }

    private static int NextHeaderPosition(ReadOnlySpan<byte> sector, int position)
    {
        var lengthPosition = position + StartCodeLength;
        if (position < 0 || lengthPosition + HeaderLengthFieldLength > sector.Length)
        {
            return -1;
        }

        var nextPosition = lengthPosition + HeaderLengthFieldLength + BinaryPrimitives.ReadUInt16BigEndian(sector.Slice(lengthPosition));
        return nextPosition > sector.Length ? -1 : nextPosition;
    }

    private static bool IsPrivateStream2(ReadOnlySpan<byte> sector, int position, byte substreamId)
    {
        var idPosition = position + StartCodeLength + HeaderLengthFieldLength;
        return HasStartCode(sector, position, PrivateStream2StartCode)
            && idPosition < sector.Length
            && sector[idPosition] == substreamId;
    }

    /// <param name="PciLbn">Logical block number from the PCI; the walk expects it to equal DsiLbn.</param>
    /// <param name="StartPtm">Raw VOBU start PTM from the PCI.</param>
    /// <param name="VobuEndAddress">VOBU end address in sectors, relative to the NAV pack.</param>
    private readonly record struct NavPack(uint PciLbn, uint StartPtm, uint EndPtm, uint DsiLbn, uint VobuEndAddress);

    /// <summary>First sector and raw start PTM of a segment, plus the offset that maps it onto the continuous clock.</summary>
    internal readonly record struct Segment(long StartSector, uint RawStartPtm, long OffsetTicks);

    /// <summary>VOBU entry in the continuous clock; Sector is the sector of its NAV pack across the file set.</summary>
    private readonly record struct VobuEntry(long Sector, long ContinuousStartTicks);

    private enum OffsetResolution
    {
        Resolved,
        NotYetWalked,
        Canceled,
    }

    /// <summary>Seek-based multi-file sector reader with no cross-thread shared state: detection and the walk each open their own instance.</summary>
    private sealed class SectorReader : IDisposable
    {
        private readonly FileStream[] _streams;
        private readonly long[] _firstSectors;

        private SectorReader(FileStream[] streams, long[] firstSectors, long totalSectors)
        {
            _streams = streams;
            _firstSectors = firstSectors;
            TotalSectors = totalSectors;
        }

        public long TotalSectors { get; }

        public static SectorReader Open(IReadOnlyList<string> paths)
        {
            var streams = new FileStream[paths.Count];
            var firstSectors = new long[paths.Count];
            long total = 0;
            try
            {
                for (var i = 0; i < paths.Count; i++)
                {
                    streams[i] = new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                        SectorSizeBytes, FileOptions.RandomAccess);
                    firstSectors[i] = total;
                    total += streams[i].Length / SectorSizeBytes;
                }
            }
            catch
            {
                foreach (var stream in streams)
                {
                    stream?.Dispose();
                }

                throw;
            }

            return new SectorReader(streams, firstSectors, total);
        }

        /// <summary>One sector; a false return is an ordinary short read, not an error.</summary>
        public bool TryReadSector(long sectorIndex, byte[] buffer)
        {
            if (sectorIndex < 0 || sectorIndex >= TotalSectors)
            {
                return false;
            }

            var fileIndex = _streams.Length - 1;
            while (fileIndex > 0 && _firstSectors[fileIndex] > sectorIndex)
            {
                fileIndex--; // few-entry set — a search structure buys nothing here
            }

            var stream = _streams[fileIndex];
            stream.Seek((sectorIndex - _firstSectors[fileIndex]) * SectorSizeBytes, SeekOrigin.Begin);
            var filled = 0;
            while (filled < buffer.Length)
            {
                var read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0)
                {
                    return false;
                }

                filled += read;
            }

            return true;
        }

        public void Dispose()
        {
            foreach (var stream in _streams)
            {
                stream.Dispose();
            }
        }
    }
}
