/*
 * The audio output engine on Linux: the queue and position rules every sink rests on (through a
 * sink whose device is driven by the test), the exclusive sink's format negotiator (the WasapiFormatNegotiator
 * helper, built into FormatNegotiator/ beside the tests; with no WASAPI here it answers FAILED, so
 * the sink falls back to shared mode), the reading of a SUCCESS answer into the format the device
 * is written in, and the ASIO Resample path up to the driver.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using MpcNe.Configuration;
using MpcNe.Playback;
using MpcNe.Playback.Output;
using NAudio.Wave;

namespace MpcNe.Tests;

public sealed class AudioOutputTests
{
    private static readonly AudioFormat s_mono1k = new(1000, 1, SampleType.Int16);

    [Fact]
    public async Task PositionCountsWhatTheDevicePlayedAndWriteBlocksWhileFull()
    {
        using var sink = new DrivenSink();
        sink.Open(s_mono1k);
        int openGeneration = sink.Generation;
        sink.Write(new byte[2 * 500], CancellationToken.None);

        sink.DeviceRead(300);
        sink.Pending = 0.1;
        AssertSeconds(0.2, sink.OutputPosition);
        AssertSeconds(0.3, sink.BufferedDuration);

        // The last 200 ms of audio and 200 ms of silence: once the silence covers what the device
        // holds, everything written has played (the player's end-of-media test).
        sink.DeviceRead(400);
        AssertSeconds(0.5, sink.OutputPosition);
        Assert.Equal(TimeSpan.Zero, sink.BufferedDuration);

        // 1 s of queue: a 1.5 s write blocks until the device takes some, and a cancel ends it.
        using var cts = new CancellationTokenSource();
        var write = Task.Run(() => sink.Write(new byte[2 * 1500], cts.Token));
        await Task.Delay(200);
        Assert.False(write.IsCompleted);
        sink.DeviceRead(200);
        await Task.Delay(200);
        Assert.False(write.IsCompleted);
        cts.Cancel();
        await write.WaitAsync(TimeSpan.FromSeconds(5));
        AssertSeconds(0.5 + 1.2, sink.BufferedDuration + sink.OutputPosition);

        sink.Flush();
        sink.Pending = 0;
        Assert.Equal((openGeneration + 1, TimeSpan.Zero, TimeSpan.Zero), (sink.Generation, sink.OutputPosition, sink.BufferedDuration));
        sink.DeviceRead(100);
        Assert.Equal(TimeSpan.Zero, sink.OutputPosition);
    }

    [Fact]
    public void ExclusiveSinkAsksTheHelperAndFallsBackToSharedWhenItFails()
    {
        Assert.True(File.Exists(Path.Combine(FormatNegotiator.Folder, "WasapiFormatNegotiator.dll")));
        Assert.StartsWith("FAILED OUTER ", FormatNegotiator.Negotiate(44100, 2, 16, null));
        Assert.Equal("FAILED ARGS", FormatNegotiator.Ask("44100 two 16 -"));

        // The same warm helper answers again; then the sink's own open goes through it.
        using var sink = (WasapiExclusiveAudioSink)new OutputSelection(OutputKind.WasapiExclusive, null, "default").CreateSink();
        Assert.ThrowsAny<Exception>(() => sink.Open(new AudioFormat(44100, 2, SampleType.Int24)));
        Assert.True(sink.FellBackToShared);
        Assert.Null(sink.DeviceFormat);
        sink.Write(new byte[600], CancellationToken.None);
    }

    [Fact]
    public void SuccessAnswerGivesTheFormatAndBufferTheDeviceIsWrittenIn()
    {
        Assert.True(FormatNegotiator.TryParseSuccess(
            $"SUCCESS 1 150 {HelperEncode("WaveFormatExtensible", 48000, 24, 2, 0)}", out var format, out int bufferMs));
        Assert.Equal((150, WaveFormatEncoding.Extensible, 48000, 24, 2, false),
            (bufferMs, format.Encoding, format.SampleRate, format.BitsPerSample, format.Channels, DeviceFormatWaveProvider.IsFloat(format)));

        // Mono source at 0.5: both channels carry it as 24-bit integers.
        var bytes = new byte[6 * 10];
        var source = new ConstantSamples(48000, 0.5f);
        Assert.Equal(bytes.Length, new DeviceFormatWaveProvider(source, format).Read(bytes, 0, bytes.Length));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x3F, 0xFF, 0xFF, 0x3F }, bytes[..6]);

        Assert.True(FormatNegotiator.TryParseSuccess(
            $"SUCCESS 6 500 {HelperEncode("WaveFormat", 44100, 16, 2)}", out var pcmFormat, out _));
        Assert.Equal((44100, 16, 2, false),
            (pcmFormat.SampleRate, pcmFormat.BitsPerSample, pcmFormat.Channels, DeviceFormatWaveProvider.IsFloat(pcmFormat)));

        // The 48 kHz source is resampled to the device's 44.1 kHz, still at 0.5 once the filter has settled.
        using (var resampled = new DeviceFormatWaveProvider(new ConstantSamples(48000, 0.5f), pcmFormat))
        {
            var pcm = new byte[4 * 4410];
            Assert.Equal(pcm.Length, resampled.Read(pcm, 0, pcm.Length));
            Assert.InRange(BitConverter.ToInt16(pcm, pcm.Length - 4), 16300, 16500);
        }

        Assert.False(FormatNegotiator.TryParseSuccess("FAILED NONE tried=84 refresh=0 last=[x]", out _, out _));
        Assert.False(FormatNegotiator.TryParseSuccess("SUCCESS 1 150 not-base64", out _, out _));
        Assert.False(FormatNegotiator.TryParseSuccess("SUCCESS 1 150 AAAA", out _, out _));
    }

    [Fact]
    public void AsioResampleModeFeedsTheDriverAtTheChosenRate()
    {
        var queue = new PcmQueue(new AudioFormat(44100, 2, SampleType.Int16), TimeSpan.FromSeconds(1));
        var pcm = new byte[44100 * 4];
        for (int i = 0; i < pcm.Length / 4; i++)
        {
            short value = (short)(16000 * Math.Sin(2 * Math.PI * 1000 * i / 44100));
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), value);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), value);
        }
        queue.Write(pcm, CancellationToken.None, () => true);

        var native = AsioAudioSink.BuildDriverInput(queue.ToSampleProvider(), AsioPlaybackMode.Native, 48000, out var none);
        Assert.Equal((44100, WaveFormatEncoding.IeeeFloat, (object?)null), (native.WaveFormat.SampleRate, native.WaveFormat.Encoding, (object?)none));

        var input = AsioAudioSink.BuildDriverInput(queue.ToSampleProvider(), AsioPlaybackMode.Resample, 48000, out var resampler);
        using (resampler)
        {
            Assert.Equal((48000, 2, WaveFormatEncoding.IeeeFloat), (input.WaveFormat.SampleRate, input.WaveFormat.Channels, input.WaveFormat.Encoding));
            var bytes = new byte[48000 / 2 * 8];
            Assert.Equal(bytes.Length, input.Read(bytes, 0, bytes.Length));
            var left = MemoryMarshal.Cast<byte, float>(bytes).ToArray().Where((_, i) => i % 2 == 0).ToArray();

            // 1 kHz still: the rising zero crossings in the middle 0.4 s (19200 frames at 48 kHz).
            int rising = 0;
            for (int i = 2400; i < 2400 + 19200; i++)
            {
                if (left[i - 1] < 0 && left[i] >= 0) rising++;
            }
            Assert.InRange(rising, 399, 401);

            // A seek empties the queue and the sink's flush starts the resampler afresh: none of the
            // tone converted before it plays after it.
            queue.Clear();
            resampler!.Reset();
            var afterFlush = new byte[4800 * 8];
            Assert.Equal(afterFlush.Length, input.Read(afterFlush, 0, afterFlush.Length));
            Assert.All(afterFlush, b => Assert.Equal(0, b));
        }
    }

    private static void AssertSeconds(double expected, TimeSpan actual) => Assert.Equal(expected, actual.TotalSeconds, 3);

    // The helper's own EncodeFormat on a wave format of the helper's own NAudio, both loaded from
    // FormatNegotiator/ into a context of their own beside the player's NAudio.
    private static string HelperEncode(string waveFormatType, params object[] arguments)
    {
        var context = new HelperLoadContext();
        var helper = context.LoadFromAssemblyPath(Path.Combine(FormatNegotiator.Folder, "WasapiFormatNegotiator.dll"));
        var naudio = context.LoadFromAssemblyName(new AssemblyName("NAudio.Core"));
        var format = Activator.CreateInstance(naudio.GetType("NAudio.Wave." + waveFormatType, throwOnError: true)!, arguments);
        var encode = helper.GetType("Program", throwOnError: true)!.GetMethod("EncodeFormat", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (string)encode.Invoke(null, [format])!;
    }

    private sealed class HelperLoadContext() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name)
        {
            var path = Path.Combine(FormatNegotiator.Folder, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    private sealed class ConstantSamples(int rate, float value) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            Array.Fill(buffer, value, offset, count);
            return count;
        }
    }

    // A sink whose device the test drives: DeviceRead takes milliseconds of the 1 kHz mono source,
    // Pending is what the device holds unplayed, DeviceFailed stops the device with an error.
    internal sealed class DrivenSink : QueuedAudioSink
    {
        private ISampleProvider? _source;

        public double Pending { get; set; }

        public override (int rate, int bits, bool isFloat)? DeviceFormat => null;

        protected override double DevicePendingSeconds => Pending;

        public void DeviceRead(int ms) => _source!.Read(new float[ms], 0, ms);

        public void DeviceFailed(Exception error) => ReportDeviceError(error);

        protected override void OpenDevice(AudioFormat format, ISampleProvider source) => _source = source;

        protected override void StartDevice() { }

        protected override void PauseDevice() { }

        protected override void StopDeviceForFlush() { }

        protected override void RestartDeviceAfterFlush(bool playing) { }

        protected override void CloseDevice() => _source = null;
    }
}
