/*
 * Finds a WASAPI exclusive-mode format and buffer length that a render device will accept for a
 * requested sample rate, channel count and bit depth, and reports it on standard output. Main
 * either handles one request from its arguments or, with --warm, reads one request per stdin line
 * until EXIT or end of input. Each request acquires the device, reads its stored format, builds a
 * list of candidate formats tagged with stage numbers, and tries every candidate with each buffer
 * length by initialising an exclusive WasapiOut, stopping at the first success. Every request
 * writes exactly one SUCCESS or FAILED line to stdout, while TS timing traces go to stderr so they
 * never mix with that answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.CoreAudioApi;

class Program
{
    static readonly Stopwatch procSw = Stopwatch.StartNew();
    /// <summary>
    /// Prints milliseconds since process start, right-aligned to width 5, for example "TIMING   412
    /// main_entry".
    /// </summary>
    static void TS(string label) => Console.Error.WriteLine(string.Format("TIMING {0,5} {1}", procSw.ElapsedMilliseconds, label));

    /// <summary>
    /// Both arrays stay null until Main fills them, so RunNegotiation and BuildCandidates must only
    /// run after that.
    /// </summary>
    static int[] BufferSizes;
    static int[] CommonSampleRates;

    static int Main(string[] args)
    {
        TS("main_entry");
        CommonSampleRates = new[] { 44100, 48000, 88200, 96000, 176400, 192000 };
        // Buffer lengths in milliseconds, in the order they are tried for each candidate: 200
        // first, then smaller values, then 300 and 500.
        BufferSizes = new[] { 200, 150, 100, 50, 300, 500 };
        
        if (args.Length >= 1 && args[0] == "--warm")
        {
            TS("warm_mode_entry");
            string line;
            // Each line carries "sampleRate channels bits [deviceId]"; a blank line is skipped,
            // and EXIT or end of input leaves the loop.
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "EXIT") break;
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int sr, ch, bits;
                if (parts.Length < 3 ||
                    !int.TryParse(parts[0], out sr) ||
                    !int.TryParse(parts[1], out ch) ||
                    !int.TryParse(parts[2], out bits))
                {
                    // The bad line still gets one reply and is flushed, so the caller can keep
                    // pairing each request with one answer.
                    Console.WriteLine("FAILED ARGS");
                    Console.Out.Flush();
                    continue;
                }
                // Tokens after the fourth are ignored.
                var devId = parts.Length >= 4 ? parts[3] : "";
                // "-" 代表默认设备
                if (devId == "-") devId = "";
                TS($"warm_request_start sr={sr} ch={ch} bits={bits}");
                // The return code is dropped in this mode; the caller reads only the printed line.
                RunNegotiation(sr, ch, bits, devId);
                Console.Out.Flush();
                TS("warm_request_done");
            }
            TS("warm_mode_exit");
            return 0;
        }

        // One-shot mode returns 0 on success and 1 on any failure, matching RunNegotiation.
        if (args.Length < 3 ||
            !int.TryParse(args[0], out var reqSampleRate) ||
            !int.TryParse(args[1], out var reqChannels) ||
            !int.TryParse(args[2], out var reqBits))
        {
            Console.WriteLine("FAILED ARGS");
            return 1;
        }

        // Unlike warm mode, "-" is not turned into an empty id here, so it is passed to GetDevice
        // as given.
        var reqDeviceId = args.Length >= 4 ? args[3] : "";
        return RunNegotiation(reqSampleRate, reqChannels, reqBits, reqDeviceId);
    }

    /// <summary>
    /// Tries each candidate with each buffer length over at most two rounds, with a 500 ms pause
    /// before the second. An exception from device acquisition, including a refresh inside the
    /// loop, lands in the outer catch as "FAILED OUTER". The finally block disposes whichever
    /// device and enumerator are current at that point.
    /// </summary>
    static int RunNegotiation(int reqSampleRate, int reqChannels, int reqBits, string reqDeviceId)
    {
        MMDeviceEnumerator e = null;
        MMDevice dev = null;
        try
        {
            (e, dev) = AcquireDevice(reqDeviceId);
            TS("acquire_device_done");

            var deviceFormat = GetDeviceFormat(dev);
            TS("get_device_format_done fmt=" + (deviceFormat == null ? "none" : deviceFormat.SampleRate + "Hz/" + deviceFormat.BitsPerSample + "bit"));

            // Built once from the first device; a later device refresh does not rebuild this list.
            var candidates = BuildCandidates(reqSampleRate, reqChannels, reqBits, dev, deviceFormat);
            TS($"candidates_built count={candidates.Count}");

            var errors = new List<string>();
            int refreshCount = 0;
            int totalAttempts = 0;

            // 外层重试最多 2 轮：第 2 轮前等待 500ms，再重跑所有候选
            for (int outer = 0; outer < 2; outer++)
            {
                if (outer > 0)
                {
                    TS("outer_retry_sleep_500ms_start");
                    System.Threading.Thread.Sleep(500);
                    TS("outer_retry_sleep_500ms_end");
                }
                // Attempts per round equal candidates times 6 buffer lengths; for example, 38
                // candidates give 228 attempts.
                foreach (var (candidateFmt, stage) in candidates)
                {
                    foreach (var bufferSize in BufferSizes)
                    {
                        totalAttempts++;
                        long tryStart = procSw.ElapsedMilliseconds;
                        WasapiOut tryOut = null;
                        try
                        {
                            var provider = new SilenceProvider(candidateFmt);
                            // A successful Init is the acceptance test; the output is disposed
                            // right away, so the device is released before the answer is printed.
                            tryOut = new WasapiOut(dev, AudioClientShareMode.Exclusive, false, bufferSize);
                            tryOut.Init(provider);
                            tryOut.Dispose();
                            tryOut = null;
                            long dur = procSw.ElapsedMilliseconds - tryStart;
                            TS($"attempt#{totalAttempts} stage={stage} buf={bufferSize}ms result=OK dur={dur}ms");
                            string encoded = EncodeFormat(candidateFmt);
                            TS($"final_success total_attempts={totalAttempts} refresh={refreshCount}");
                            // The reply gives the stage tag, buffer length in ms, and the base64
                            // format bytes from EncodeFormat.
                            Console.WriteLine($"SUCCESS {stage} {bufferSize} {encoded}");
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            long dur = procSw.ElapsedMilliseconds - tryStart;
                            // COM errors are tagged by their HRESULT in hex, and all other
                            // exceptions by type name.
                            string errTag = ex is COMException cex ? $"COM 0x{cex.HResult:X8}" : ex.GetType().Name;
                            TS($"attempt#{totalAttempts} stage={stage} buf={bufferSize}ms result=FAIL err={errTag} dur={dur}ms");
                            errors.Add($"stage={stage} buf={bufferSize} {ex.GetType().Name}: {ex.Message}");
                            // Disposing may itself throw after a failed Init, so that error is
                            // swallowed to keep the loop going.
                            try { tryOut?.Dispose(); } catch { }

                            // 设备已被抢占/失效，刷新 MMDevice 后再试
                            if (ex is COMException comEx && comEx.HResult == unchecked((int)0x88890004))
                            {
                                // After this HRESULT the old handles are dropped and new ones are
                                // acquired for the same id, so later attempts use the new dev.
                                try { dev.Dispose(); } catch { }
                                try { e.Dispose(); } catch { }
                                (e, dev) = AcquireDevice(reqDeviceId);
                                refreshCount++;
                                TS($"device_refresh#{refreshCount}_after_invalidated");
                            }
                        }
                    }
                }
            }
            TS($"final_failed total_attempts={totalAttempts} refresh={refreshCount}");
            // Only the last recorded error is printed, and tried counts every failed attempt
            // across both rounds.
            var last = errors.Count > 0 ? errors[errors.Count - 1] : "(no inner attempts recorded)";
            Console.WriteLine($"FAILED NONE tried={errors.Count} refresh={refreshCount} last=[{last}]");
            return 1;
        }
        catch (Exception ex)
        {
            // Reached when device acquisition or candidate building throws, before or during the
            // attempt loop.
            Console.WriteLine("FAILED OUTER " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
        finally
        {
            try { dev?.Dispose(); } catch { }
            try { e?.Dispose(); } catch { }
        }
    }

    // 按 deviceId 获取设备；deviceId 为空/失效时回退到默认设备
    internal static (MMDeviceEnumerator, MMDevice) AcquireDevice(string deviceId)
    {
        // If GetDevice throws for a non-empty id, the default console render endpoint is used
        // instead, and the caller cannot tell.
        var e = new MMDeviceEnumerator();
        MMDevice dev;
        if (!string.IsNullOrEmpty(deviceId))
        {
            try { dev = e.GetDevice(deviceId); }
            catch { dev = e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console); }
        }
        else
        {
            dev = e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        }
        return (e, dev);
    }

    // 读 PKEY_AudioEngine_DeviceFormat（系统记忆的偏好格式，不是占用态持有者）
    internal static WaveFormat GetDeviceFormat(MMDevice device)
    {
        try
        {
            // Any failure, such as a missing property or a value that is not a byte array, ends in
            // the empty catch and yields null.
            var pk = new PropertyKey(new Guid("f19f064d-082c-4e27-bc73-6882a1bb8e4c"), 0);
            PropertyStoreProperty p = device.Properties[pk];
            var bytes = p.Value as byte[];
            if (bytes != null)
            {
                // The blob is pinned so that its address stays fixed while MarshalFromPtr reads
                // it.
                GCHandle h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                try { return WaveFormat.MarshalFromPtr(h.AddrOfPinnedObject()); }
                finally { h.Free(); }
            }
        }
        catch { }
        return null;
    }

    // 给定 sampleRate + channels 生成位深变体（24 / 16 / 32 的 PCM 与 Extensible，外加 IEEE Float）
    internal static List<WaveFormat> MakeVariantFormats(int sampleRate, int channels)
    {
        // Always returns seven formats in this order: PCM 24/16/32, Extensible 24/16/32, then IEEE
        // float.
        var variants = new List<WaveFormat>();
        foreach (var b in new[] { 24, 16, 32 })
            variants.Add(new WaveFormat(sampleRate, b, channels));
        foreach (var b in new[] { 24, 16, 32 })
            variants.Add(new WaveFormatExtensible(sampleRate, b, channels, 0));
        variants.Add(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        return variants;
    }

    /// <summary>
    /// The int is a stage tag that is reported on success. List order is stage 1, then 2 or 4, then
    /// 3, 5, 6, so stage 4 is tried before stage 3.
    /// </summary>
    static List<(WaveFormat, int)> BuildCandidates(
        int fileSampleRate, int fileChannels, int fileBits,
        MMDevice device, WaveFormat deviceFormat)
    {
        var list = new List<(WaveFormat, int)>();
        var usedSr = new HashSet<int>();

        list.Add((new WaveFormatExtensible(fileSampleRate, fileBits, fileChannels, 0), 1));
        list.Add((new WaveFormat(fileSampleRate, fileBits, fileChannels), 1));

        // At most one of stage 2 or stage 4 is added, because the stage 4 check only succeeds when
        // the stored rate differs from the requested rate.
        if (deviceFormat != null && deviceFormat.SampleRate == fileSampleRate)
            list.Add((deviceFormat, 2));

        usedSr.Add(fileSampleRate);
        // usedSr makes sure each later sample rate gets its seven variants only once. For example,
        // with a 44100 request, a 48000 stored format and a 48000 mix format, there is no stage 5,
        // and stage 6 adds 88200, 96000, 176400 and 192000, giving 2+1+7+28=38 candidates.
        if (deviceFormat != null && usedSr.Add(deviceFormat.SampleRate))
            list.Add((deviceFormat, 4));

        foreach (var v in MakeVariantFormats(fileSampleRate, fileChannels))
            list.Add((v, 3));

        try
        {
            // If the mix format cannot be read, stage 5 is skipped.
            int mixSr = device.AudioClient.MixFormat.SampleRate;
            if (usedSr.Add(mixSr))
                foreach (var v in MakeVariantFormats(mixSr, fileChannels))
                    list.Add((v, 5));
        }
        catch { }

        foreach (int sr in CommonSampleRates)
        {
            if (!usedSr.Add(sr)) continue;
            foreach (var v in MakeVariantFormats(sr, fileChannels))
                list.Add((v, 6));
        }

        return list;
    }

    // 把 WaveFormat 编码为 base64 字节
    internal static string EncodeFormat(WaveFormat fmt)
    {
        // 18 bytes is the WAVEFORMATEX header, and ExtraSize covers the extension that follows it,
        // such as the Extensible fields.
        int size = 18 + fmt.ExtraSize;
        IntPtr ptr = WaveFormat.MarshalToPtr(fmt);
        try
        {
            byte[] buffer = new byte[size];
            // The unmanaged block is freed in finally even when the copy throws.
            Marshal.Copy(ptr, buffer, 0, size);
            return Convert.ToBase64String(buffer);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }
}
