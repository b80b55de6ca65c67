/*
 * The FFmpeg decoders on the FFmpeg 7.1 libraries beside the test assembly: the video probe, PCM,
 * tags, cover, chapters, seeking and the failures an open can end in; and the swr resampler.
 */
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using NAudio.Wave;

namespace MpcNe.Tests;

/// <summary>
/// Tests the FFmpeg-backed decoders against fixtures under the test assembly's Fixtures folder and
/// against files each test writes into its own temporary folder. xUnit builds a new instance for
/// each test and disposes it afterwards, so every test gets a fresh folder that is then deleted.
/// WriteWav writes a WAV whose exact PCM bytes are known, and ReadAll drains a decoder into one
/// array, so decoded output can be compared byte for byte. ProbeSection cuts the shared diagnostic
/// log down to one file's probe run, so each probe result can be checked on its own.
/// </summary>
public sealed class DecodingTests : IDisposable
{
    /// <summary>
    /// The sample rate of every written WAV and of the expected formats; Rate / 2 frames is 0.5 s.
    /// </summary>
    private const int Rate = 8000;
    private readonly string _dir = Directory.CreateTempSubdirectory("mpcne-decoding-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Fixtures", name);

    [Fact]
    public void VideoProbeReportsMonotonicPtsNothingToProbeAndOpenFailure()
    {
        // The pattern binds version only when Detected is true, so an undetected library fails the
        // assertion instead of the version check.
        Assert.True(FFmpegInitializer.Probe() is { Detected: true, Version: var version } && version.StartsWith("FFmpeg 7.1"));

        string missing = Path.Combine(_dir, "missing.mkv");
        // A video file, an audio-only file and a path that does not exist; nothing here catches,
        // so Run must report each outcome in the log rather than throw.
        foreach (string path in new[] { Fixture("video-chapters.mkv"), Fixture("tagged.flac"), missing })
        {
            VideoProbe.Run(path);
        }

        // VideoProbe writes its results to this log file, which is why the assertions read it
        // rather than a return value.
        string log = File.ReadAllText(AsioDiagnosticLog.FilePath);
        Assert.Contains("RESULT: PTS strictly monotonic", ProbeSection(log, "video-chapters.mkv"));
        Assert.Contains("DONE frames=10 regressions=0", ProbeSection(log, "video-chapters.mkv"));
        Assert.Contains("nothing to probe", ProbeSection(log, "tagged.flac"));
        Assert.Contains("open failed: MediaSourceOpenException", ProbeSection(log, "missing.mkv"));
    }

    [Fact]
    public void WavSamplesComeBackExactInTheirOwnWidth()
    {
        foreach (var (bits, type) in new[] { (16, SampleType.Int16), (24, SampleType.Int24) })
        {
            // Rate / 2 frames at 8000 Hz is 4000 frames, the 0.5 s checked below.
            var (path, pcm) = WriteWav($"{bits}.wav", bits, channels: 2, frames: Rate / 2);
            using var decoder = new FFmpegAudioDecoder(path);

            Assert.Equal(new AudioFormat(Rate, 2, type, bits, false, Rate, "PCM", 0, "WAV", false), decoder.Format);
            Assert.Equal(0.5, decoder.Duration.TotalSeconds, 3);
            // Byte equality means the integer samples pass through in their source width, with no
            // conversion to float.
            Assert.Equal(pcm, ReadAll(decoder, out TimeSpan firstPts));
            Assert.Equal(TimeSpan.Zero, firstPts);
        }
    }

    [Fact]
    public void LossyAndDsdSourcesDecodeToFloat()
    {
        using (var mp3 = new FFmpegAudioDecoder(Fixture("tone.mp3")))
        {
            Assert.Equal(new AudioFormat(Rate, 1, SampleType.Float32, 0, false, Rate, "MP3", 0, "MP3", true), mp3.Format);
            // Float32 mono is 4 bytes per sample, so the sample count must lie between Rate / 5
            // and Rate / 2, that is 0.2 s to 0.5 s.
            Assert.InRange(ReadAll(mp3, out _).Length / 4, Rate / 5, Rate / 2);
        }

        // FFmpeg flags WavPack lossy and lossless: it keeps its 16 bits.
        using (var wavPack = new FFmpegAudioDecoder(Fixture("tone.wv")))
        {
            Assert.Equal((SampleType.Int16, 16, false), (wavPack.Format.SampleType, wavPack.Format.SourceBitsPerSample, wavPack.Format.IsLossy));
        }

        // DSF: one mono block of 4096 bytes (32768 one-bit samples at 64 x 44.1 kHz).
        byte[] L(long v) => BitConverter.GetBytes(v);
        byte[] I(int v) => BitConverter.GetBytes(v);
        string path = Path.Combine(_dir, "a.dsf");
        // The chunk sizes add up: 28 for the DSD chunk, 52 for fmt and 12 for the data header make
        // the 92 bytes before the 4096 data bytes.
        File.WriteAllBytes(path, [.. "DSD "u8, .. L(28), .. L(92 + 4096), .. L(0), .. "fmt "u8, .. L(52), .. I(1), .. I(0),
            .. I(1), .. I(1), .. I(2822400), .. I(1), .. L(32768), .. I(4096), .. I(0), .. "data"u8, .. L(12 + 4096),
            .. Enumerable.Repeat((byte)0x69, 4096)]);

        using var dsd = new FFmpegAudioDecoder(path);
        // 2822400 one-bit samples per second divided by 8 gives the 352800 Hz float output rate.
        Assert.Equal(new AudioFormat(352800, 1, SampleType.Float32, 0, false, 2822400, "DSD", 64, "DSF", false), dsd.Format);
        // 32768 one-bit samples divided by 8 give 4096 float samples of 4 bytes each.
        Assert.Equal(4096 * 4, ReadAll(dsd, out _).Length);
    }

    [Fact]
    public void SeekLandsAtTheAskedTime()
    {
        // Rate mono 16-bit frames make a 1 s file of 16000 bytes.
        var (path, pcm) = WriteWav("seek.wav", 16, channels: 1, frames: Rate);
        using var audio = new FFmpegAudioDecoder(path);
        Assert.True(audio.CanSeek);
        // 9 s lies past the end of the 1 s file, so the next read yields nothing.
        audio.Seek(TimeSpan.FromSeconds(9));
        Assert.False(audio.TryReadBlock(out _, out _));
        audio.Seek(TimeSpan.FromSeconds(0.3));
        // 0.3 s is Rate * 3 / 10 = 2400 frames, times 2 bytes, so the decoded bytes must equal the
        // written ones from offset 4800 on.
        Assert.Equal(pcm[(Rate * 3 / 10 * 2)..], ReadAll(audio, out TimeSpan audioPts));
        Assert.Equal(TimeSpan.FromSeconds(0.3), audioPts);

        // Key frames every 0.5 s: the frames before 0.7 s are decoded and dropped.
        using var video = FFmpegVideoDecoder.TryOpen(Fixture("video-chapters.mkv"), null, null)!;
        video.Seek(TimeSpan.FromSeconds(0.7));
        Assert.True(video.TryReadFrame(out VideoFrame? frame));
        using (frame)
        {
            // The first frame returned is the one at 0.7 s, not the key frame at 0.5 s the decoder
            // started from.
            Assert.Equal(0.7, frame!.Pts.TotalSeconds, 3);
        }
    }

    [Fact]
    public void TagsCoverChaptersAndVideoFormatAreRead()
    {
        using (var flac = new FFmpegAudioDecoder(Fixture("tagged.flac")))
        {
            Assert.Equal(("Test Tone", "Tester", "Fixtures"), (flac.Title, flac.Artist, flac.Album));
            // The first four bytes of a PNG signature.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], flac.CoverArtBytes![..4]);
            Assert.Equal(0.5, flac.Duration.TotalSeconds, 3);
            Assert.Equal(("FLAC", "FLAC", SampleType.Int16, 16, false), (flac.Format.SourceCodecName,
                flac.Format.SourceContainerName, flac.Format.SampleType, flac.Format.SourceBitsPerSample, flac.Format.IsLossy));
        }

        using var video = FFmpegVideoDecoder.TryOpen(Fixture("video-chapters.mkv"), null, null)!;
        Assert.Equal([(0.0, "One"), (0.5, "Two")], video.Chapters.Select(c => (c.Start.TotalSeconds, c.Title)));
        Assert.Equal(1.0, video.Duration.TotalSeconds, 3);
        Assert.Equal(new VideoFormat(64, 48, "yuv420p", 10, TimeSpan.FromSeconds(0.1), 64, 48, "Matroska", "MPEG-4", 0),
            video.Format);
        Assert.True(video.TryReadFrame(out VideoFrame? frame));
        using (frame)
        {
            // A stride of 256 is 64 pixels times 4 bytes, so rows carry no padding.
            Assert.Equal((64, 48, 256), (frame!.Width, frame.Height, frame.Stride));
            // libswscale wrote opaque BGRA over the whole picture.
            Assert.All(Enumerable.Range(0, 64 * 48), i => Assert.Equal(255, frame.Bgra[i * 4 + 3]));
        }
    }

    [Fact]
    public void OpenFailuresAreTyped()
    {
        // With no audio stream the audio decoder throws, while the video opener answers a file
        // with no video stream by returning null.
        Assert.Throws<NoAudioStreamException>(() => new FFmpegAudioDecoder(Fixture("video-only.mkv")));
        Assert.Null(FFmpegVideoDecoder.TryOpen(Fixture("tagged.flac"), null, null));

        string corrupt = Path.Combine(_dir, "corrupt.mp3");
        // Patterned bytes that do not form a readable MP3.
        File.WriteAllBytes(corrupt, Enumerable.Range(0, 4096).Select(i => (byte)(i * 37 % 251)).ToArray());
        foreach (string path in new[] { Path.Combine(_dir, "missing.wav"), corrupt })
        {
            // A missing file and an unreadable one both end in the same exception type, from
            // either decoder.
            Assert.Throws<MediaSourceOpenException>(() => new FFmpegAudioDecoder(path));
            Assert.Throws<MediaSourceOpenException>(() => FFmpegVideoDecoder.TryOpen(path, null, null));
        }
    }

    [Fact]
    public void SwrResamplerTurns44100Into48000OfTheRightLength()
    {
        // No file is opened here, so the libraries are set up explicitly before the resampler is
        // built.
        FFmpegInitializer.EnsureInitialized();
        const int inputFrames = 44100;
        using var resampler = new SwrResamplingSampleProvider(new SineProvider(44100, inputFrames), 48000);
        Assert.Equal((48000, 2), (resampler.WaveFormat.SampleRate, resampler.WaveFormat.Channels));

        var output = new List<float>();
        var buffer = new float[4096];
        int read;
        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.AddRange(buffer.Take(read));
        }

        // The output is stereo interleaved, so the count is halved to frames; 1 s of input should
        // give 48000 frames, give or take 2.
        Assert.InRange(output.Count / 2, 48000 - 2, 48000 + 2);
        // The source's peak is 0.5, so the resampled peak stays close to it.
        Assert.InRange(output.Max(), 0.45f, 0.55f);
    }

    [Fact]
    public void DsdAndContainerLabels()
    {
        // Cut, not rounded, to one decimal (512 x 44.1 kHz = 22.5792 MHz), in the user's number format.
        Assert.Equal(new[] { 2.8, 5.6, 11.2, 22.5 }.Select(mhz => $"{mhz:0.0}MHz"),
            new[] { 64, 128, 256, 512 }.Select(m => DsdSourceFormat.FormatRawRateLabel(m, "MHz")));
        Assert.True(ContainerFormat.ContainerImpliesCodec("DSF", "DSD"));
        // The codec name matches here although it is lower case.
        Assert.True(ContainerFormat.ContainerImpliesCodec("WAV", "pcm"));
        Assert.False(ContainerFormat.ContainerImpliesCodec("Matroska", "FLAC"));
    }

    // The log lines from a probe's header to the next header.
    private static string ProbeSection(string log, string fileName)
    {
        // LastIndexOf takes the latest probe of this file, since the log can hold earlier runs.
        int start = log.LastIndexOf("VideoProbe — " + fileName, StringComparison.Ordinal);
        Assert.True(start >= 0, "no probe header for " + fileName);
        // Searching from start + 1 skips the header just found.
        int end = log.IndexOf("VideoProbe — ", start + 1, StringComparison.Ordinal);
        return end < 0 ? log[start..] : log[start..end];
    }

    private static byte[] ReadAll(FFmpegAudioDecoder decoder, out TimeSpan firstPts)
    {
        var all = new List<byte>();
        // MinValue marks that no block has been read; it is returned unchanged when the decoder
        // yields nothing.
        firstPts = TimeSpan.MinValue;
        while (decoder.TryReadBlock(out ReadOnlyMemory<byte> pcm, out TimeSpan pts))
        {
            if (firstPts == TimeSpan.MinValue)
            {
                firstPts = pts;
            }

            all.AddRange(pcm.ToArray());
        }

        return all.ToArray();
    }

    // A PCM WAV whose samples all differ, using the whole width of each sample.
    private (string Path, byte[] Pcm) WriteWav(string name, int bits, int channels, int frames)
    {
        int bytes = bits / 8;
        var pcm = new byte[frames * channels * bytes];
        for (int i = 0; i < frames * channels; i++)
        {
            // The multiplicative hash's top bits are cut to the sample width, then shifted into
            // the signed range; for 16 bits, i = 0 gives 0 - 32768 = -32768.
            int value = (int)((uint)(i * 2654435761u) >> (32 - bits)) - (1 << (bits - 1));
            for (int b = 0; b < bytes; b++)
            {
                // Little-endian, the lowest byte first, as WAV stores samples.
                pcm[i * bytes + b] = (byte)(value >> (8 * b));
            }
        }

        string path = Path.Combine(_dir, name);
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write("RIFF"u8);
            // The RIFF size counts "WAVE" (4), the fmt header and body (8 + 16) and the data
            // header (8): 36 plus the data.
            writer.Write(36 + pcm.Length);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(Rate);
            // Byte rate, then block align, both from the sample width in bytes.
            writer.Write(Rate * channels * bytes);
            writer.Write((short)(channels * bytes));
            writer.Write((short)bits);
            writer.Write("data"u8);
            writer.Write(pcm.Length);
            writer.Write(pcm);
        }

        return (path, pcm);
    }

    // Stereo 1 kHz sine at half scale, for a fixed number of frames.
    private sealed class SineProvider(int rate, int frames) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            // count / 2 frames fit in the buffer, capped at what remains; once all frames are used
            // Read returns 0, which ends the resampler loop.
            int n = Math.Min(count / 2, frames - _position);
            for (int i = 0; i < n; i++, _position++)
            {
                // Both channels get the same sample.
                buffer[offset + 2 * i] = buffer[offset + 2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * _position / rate);
            }

            return n * 2;
        }
    }
}
