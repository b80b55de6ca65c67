/*
 * MediaPlayer on the real FFmpeg decoders, with a sink that plays in real time and records what
 * it receives, and a renderer that records what it is shown.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playback.Video;

namespace MpcNe.Tests;

public sealed class MediaPlayerTests : IDisposable
{
    /// <summary>
    /// Sample rate of every WAV written here. They are 16-bit mono, so one second is 16000 bytes.
    /// </summary>
    private const int Rate = 8000;
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Temp folder created per test instance; Dispose deletes it along with every WAV and FIFO
    /// written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mpcne-player-").FullName;
    private readonly RecordingSink _sink = new();
    private readonly RecordingRenderer _renderer = new();
    private readonly MediaPlayer _player;
    /// <summary>
    /// StateChanged appends under a lock because the player raises its events on its worker thread.
    /// </summary>
    private readonly List<PlaybackState> _states = [];

    public MediaPlayerTests()
    {
        _player = new MediaPlayer(_sink, _renderer);
        // Subscribing in the constructor, before any open, is what lets the Loading state show up
        // in the recorded sequence.
        _player.StateChanged += (_, state) => { lock (_states) _states.Add(state); };
    }

    public void Dispose()
    {
        // The player is disposed before the folder is deleted.
        _player.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task WavPlaysEverySampleInOrderThenEnds()
    {
        // 0.5 s at 8000 Hz gives 4000 samples, or 8000 bytes of PCM.
        var (path, pcm) = WriteWav("a.wav", seconds: 0.5);
        var opened = 0;
        _player.MediaOpened += (_, _) => opened++;
        var ended = WhenEnded();

        await _player.OpenAsync(path);
        Assert.Equal((1, PlaybackState.Ready, false), (opened, _player.State, _player.HasVideo));
        Assert.Equal(0.5, _player.Duration.TotalSeconds, 2);
        _player.Play();
        await ended.WaitAsync(s_timeout);

        // The sink keeps every byte since its last Open or Flush. With no two neighbouring samples
        // equal, this equality shows every sample arrived once and in order.
        Assert.Equal(pcm, _sink.Received());
        Assert.Equal(PlaybackState.Ended, _player.State);
        Assert.Equal(0.5, _player.Position.TotalSeconds, 2);
        Assert.Equal([PlaybackState.Loading, PlaybackState.Ready, PlaybackState.Playing, PlaybackState.Ended], _states);

        _player.Close();
        Assert.Equal((PlaybackState.Closed, null, TimeSpan.Zero), (_player.State, _player.CurrentPath, _player.Duration));
        // An audio-only file never hands the renderer a format.
        Assert.Null(_renderer.LastFormat);
    }

    [Fact]
    public async Task PauseSeekStopMoveStateAndPosition()
    {
        // 2 s gives 16000 samples, or 32000 bytes.
        var (path, pcm) = WriteWav("b.wav", seconds: 2);
        var seeked = 0;
        _player.Seeked += (_, _) => seeked++;
        await _player.OpenAsync(path);
        _player.Play();
        // Lets real-time playback advance, so the paused position is expected between 0.05 s and
        // 1.5 s.
        await Task.Delay(200);

        _player.Pause();
        var paused = _player.Position;
        await Task.Delay(100);
        // The position must not move during the 100 ms spent paused.
        Assert.Equal((PlaybackState.Paused, paused), (_player.State, _player.Position));
        Assert.InRange(paused.TotalSeconds, 0.05, 1.5);

        _player.Stop();
        Assert.Equal((PlaybackState.Stopped, TimeSpan.Zero), (_player.State, _player.Position));

        // A seek past the end lands on the end; from Stopped it leaves the player paused there.
        _player.Seek(TimeSpan.FromSeconds(9));
        Assert.Equal((PlaybackState.Paused, 2.0), (_player.State, _player.Position.TotalSeconds));
        _player.Seek(TimeSpan.FromSeconds(1.5));
        // Seeked fired once for each of the two seeks.
        Assert.Equal((PlaybackState.Paused, 1.5, 2), (_player.State, _player.Position.TotalSeconds, seeked));

        // What plays after the seek is the source from 1.5 s on, to the end.
        var ended = WhenEnded();
        _player.Play();
        await ended.WaitAsync(s_timeout);
        // Rate * 3 / 2 * 2 = 24000 bytes, which skips 12000 samples (1.5 s). Because the sink only
        // keeps bytes written since its last Open or Flush, equality means output restarted at the
        // seek point and ran to the end.
        Assert.Equal(pcm.AsSpan(Rate * 3 / 2 * 2).ToArray(), _sink.Received());

        // Play after the end starts over.
        _player.Play();
        Assert.Equal(PlaybackState.Playing, _player.State);
        // Playing from Ended restarts, so the position lies near the beginning rather than at 2 s.
        Assert.InRange(_player.Position.TotalSeconds, 0, 0.5);
    }

    [Fact]
    public async Task NewerOpenSupersedesOneInFlight()
    {
        var (path, pcm) = WriteWav("c.wav", seconds: 0.2);
        // Opening a FIFO blocks until something writes into it, which holds the first open in flight.
        var fifo = Path.Combine(_dir, "slow.wav");
        // Runs the mkfifo tool, so this test needs a system where that command is on the path.
        Process.Start("mkfifo", fifo).WaitForExit();
        var first = _player.OpenAsync(fifo);
        // Taken while the first open is still blocked on the FIFO.
        var firstGeneration = _player.OpenGeneration;

        await _player.OpenAsync(path);
        // The second open completing moves OpenGeneration on from the value captured during the
        // first.
        Assert.NotEqual(firstGeneration, _player.OpenGeneration);
        // Feeding the FIFO unblocks the first open. It then finishes as superseded rather than
        // replacing the newer media.
        await File.WriteAllBytesAsync(fifo, await File.ReadAllBytesAsync(path));
        await Assert.ThrowsAsync<MediaOpenSupersededException>(() => first.WaitAsync(s_timeout));
        Assert.Equal((PlaybackState.Ready, path), (_player.State, _player.CurrentPath));
    }

    [Fact]
    public async Task VideoFramesReachTheRendererInOrder()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Fixtures", "video-chapters.mkv");
        var ended = WhenEnded();
        await _player.OpenAsync(path);

        Assert.True(_player.HasVideo);
        Assert.Equal((64, 48), (_player.VideoFormat!.Width, _player.VideoFormat.Height));
        // Same instance: the renderer was reset with the very format object the player exposes.
        Assert.Same(_player.VideoFormat, _renderer.LastFormat);
        Assert.Equal(1.0, _player.Duration.TotalSeconds, 1);
        Assert.Equal([(0.0, "One"), (0.5, "Two")], _player.Chapters.Select(c => (c.Start.TotalSeconds, c.Title)));

        _player.Play();
        await ended.WaitAsync(s_timeout);
        var shown = _renderer.Shown();
        Assert.InRange(shown.Count, 5, 10);
        // Matching its sorted and its distinct form means the presented timestamps strictly
        // increase.
        Assert.Equal(shown.Order(), shown);
        Assert.Equal(shown.Distinct(), shown);
    }

    [Fact]
    public async Task DvdTitleSetPlaysItsVideoOnTheNavTimeline()
    {
        // One title set: MPEG-2 video and MP2 audio in four VOBUs of ten 25 fps frames, whose NAV
        // packs start them 0.4 s apart, the first frame 0.01 s after the stream starts.
        var ifo = Path.Combine(AppContext.BaseDirectory, "Fixtures", "dvd", "VIDEO_TS.IFO");
        var ended = WhenEnded();
        await _player.OpenAsync(ifo);
        Assert.True(_player.HasVideo);
        Assert.Equal((160, 128, "MPEG-2", "MP2"),
            (_player.VideoFormat!.Width, _player.VideoFormat.Height, _player.VideoFormat.CodecName, _player.Sink.CurrentFormat?.SourceCodecName));

        _player.Play();
        await ended.WaitAsync(s_timeout);
        var shown = _renderer.Shown();
        Assert.InRange(shown.Count, 10, 40);
        Assert.Equal(shown.Order(), shown);
        Assert.Equal(shown.Distinct(), shown);
        // Four VOBUs of ten 25 fps frames are 0.4 s each: 4 × 0.4 + 0.01 start offset = 1.61 s.
        Assert.Equal(1.61, _player.Duration.TotalSeconds, 2);

        // A seek to 1 s goes to the third VOBU (0.81 s) and decodes on to the frame shown at 1 s.
        _player.Seek(TimeSpan.FromSeconds(1));
        Assert.True(SpinWait.SpinUntil(() => _renderer.Shown().Count > shown.Count, s_timeout));
        // The third VOBU starts at 2 × 0.4 + 0.01 = 0.81 s. Frames fall at 0.01 + k × 0.04, so the
        // first one shown is 0.97 s, the last at or before 1 s; the next would be 1.01 s.
        Assert.Equal((0.97, 1.0), (Math.Round(_renderer.Shown()[shown.Count].TotalSeconds, 2), Math.Round(_player.Position.TotalSeconds, 2)));
    }

    [Fact]
    public async Task SeparateVideoThatFailsFallsBackToAudioUnlessRetried()
    {
        var (audio, _) = WriteWav("d.wav", seconds: 0.2);
        var video = Path.Combine(_dir, "missing.mkv");

        // The video file does not exist, so the open is expected to fall back to audio only, while
        // still reporting the video path and the given title.
        await _player.OpenAsync(video, audio, "Title", "Site", "https://example.test/v", null, null);
        Assert.Equal((PlaybackState.Ready, false, video, "Title"),
            (_player.State, _player.HasVideo, _player.CurrentPath, _player.CurrentDisplayTitle));

        // A failure the caller retries is thrown and leaves the player idle for the next attempt.
        await Assert.ThrowsAsync<MediaSourceOpenException>(
            () => _player.OpenAsync(video, audio, null, null, null, _ => true, null));
        Assert.Equal(PlaybackState.Idle, _player.State);
    }

    [Fact]
    public async Task OutputThatStopsWithAnErrorEndsPlaybackInError()
    {
        var (path, _) = WriteWav("e.wav", seconds: 3);
        // A separate player over a DrivenSink; the using disposes it at the end of the test.
        using var player = new MediaPlayer(new AudioOutputTests.DrivenSink(), _renderer);
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // ErrorOccurred.
        var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.ErrorOccurred += (_, ex) => failed.TrySetResult(ex);
        await player.OpenAsync(path);
        player.Play();

        // The device takes nothing, so the worker fills the queue and waits in Write; then the device fails.
        await Task.Delay(300);
        var deviceError = new IOException("device removed");
        ((AudioOutputTests.DrivenSink)player.Sink).DeviceFailed(deviceError);

        // The exact exception instance given to DeviceFailed must come back through ErrorOccurred.
        Assert.Same(deviceError, await failed.Task.WaitAsync(s_timeout));
        Assert.Equal(PlaybackState.Error, player.State);
    }

    [Fact]
    public async Task SourceWithoutAudioFailsTheOpen()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Fixtures", "video-only.mkv");
        await Assert.ThrowsAsync<NoAudioStreamException>(() => _player.OpenAsync(path));
        // A failed open leaves the player in Error with no video.
        Assert.Equal((PlaybackState.Error, false), (_player.State, _player.HasVideo));
    }

    private Task WhenEnded()
    {
        // The player raises these on its worker: the test goes on elsewhere, as the window does.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _player.MediaEnded += (_, _) => ended.TrySetResult();
        _player.ErrorOccurred += (_, ex) => ended.TrySetException(ex);
        return ended.Task;
    }

    // 16-bit mono WAV whose samples all differ from their neighbours.
    private (string Path, byte[] Pcm) WriteWav(string name, double seconds)
    {
        // For example, 0.2 s gives 1600 samples and 3200 bytes.
        var pcm = new byte[(int)(Rate * seconds) * 2];
        for (int i = 0; i < pcm.Length / 2; i++)
        {
            // i * 7919 wraps when cast to short. Neighbours differ by 7919 modulo 65536, which is
            // never zero, so no two adjacent samples are equal.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(i * 7919));
        }

        // Standard 44-byte PCM WAV header: the RIFF size is 36 plus the data length, the fmt chunk
        // is 16 bytes, format 1, one channel, byte rate Rate * 2 = 16000, block align 2 and 16
        // bits per sample.
        var header = new byte[44];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), Rate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), Rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), pcm.Length);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, [.. header, .. pcm]);
        return (path, pcm);
    }

    /// <summary>
    /// Plays at real time while playing, holds 100 ms, and keeps every byte written since the
    /// last Open or Flush.
    /// </summary>
    private sealed class RecordingSink : IAudioSink
    {
        private static readonly TimeSpan s_capacity = TimeSpan.FromMilliseconds(100);
        private readonly object _lock = new();
        private readonly Stopwatch _wall = Stopwatch.StartNew();
        private readonly MemoryStream _received = new();
        /// <summary>
        /// Audio duration written since the last reset. _played never exceeds it, so
        /// BufferedDuration is never negative.
        /// </summary>
        private TimeSpan _written;
        private TimeSpan _played;
        /// <summary>
        /// Wall-clock time of the previous Update, the base for the next advance.
        /// </summary>
        private TimeSpan _lastTick;
        private bool _playing;
        /// <summary>
        /// Incremented by every Open and Flush, so the player can tell a reset happened.
        /// </summary>
        private int _generation;

        public float Volume { get; set; } = 1;

        public AudioFormat? CurrentFormat { get; private set; }

        /// <summary>
        /// Every property read goes through Update, so reading the position also moves the
        /// simulated playback forward.
        /// </summary>
        public TimeSpan OutputPosition => Update(() => _played);

        public TimeSpan BufferedDuration => Update(() => _written - _played);

        public int Generation => Update(() => _generation);

        public (int rate, int bits, bool isFloat)? DeviceFormat => null;

        public int? DeviceOutputSampleRate => null;

        public bool RequiresReinitForCurrentSettings => false;

        public byte[] Received() => Update(() => _received.ToArray());

        /// <summary>
        /// Returns the new generation only because Update needs a result.
        /// </summary>
        public void Open(AudioFormat format) => Update(() => { CurrentFormat = format; return Reset(); });

        public void Flush() => Update(Reset);

        /// <summary>
        /// Update credits elapsed time under the old flag before the flag flips: Play starts the
        /// clock from now, and Pause first counts the time played so far.
        /// </summary>
        public void Play() => Update(() => _playing = true);

        public void Pause() => Update(() => _playing = false);

        public void Write(ReadOnlySpan<byte> pcm, CancellationToken cancellationToken)
        {
            // The span is copied to an array because a lambda cannot capture a ReadOnlySpan.
            var bytes = pcm.ToArray();
            Update(() =>
            {
                _received.Write(bytes);
                // Bytes divided by BytesPerSecond: at 16000 bytes per second, 1600 bytes add 0.1
                // s. Requires Open to have set CurrentFormat.
                return _written += TimeSpan.FromSeconds((double)bytes.Length / CurrentFormat!.Value.BytesPerSecond);
            });
            // Blocks while more than 100 ms is buffered, checking every 5 ms. Each check advances
            // played time; WaitOne returning true on cancellation ends the wait. While paused
            // nothing drains, so only cancellation releases the writer.
            while (BufferedDuration > s_capacity && !cancellationToken.WaitHandle.WaitOne(5))
            {
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Called only from inside Update's lock.
        /// </summary>
        private int Reset()
        {
            _received.SetLength(0);
            _written = _played = TimeSpan.Zero;
            return ++_generation;
        }

        // Advances the played time by the wall time since the last call, up to what was written.
        private T Update<T>(Func<T> read)
        {
            lock (_lock)
            {
                var now = _wall.Elapsed;
                if (_playing) _played = TimeSpan.FromTicks(Math.Min(_written.Ticks, (_played + now - _lastTick).Ticks));
                _lastTick = now;
                return read();
            }
        }
    }

    private sealed class RecordingRenderer : IVideoRenderer
    {
        private readonly List<TimeSpan> _shown = [];

        public VideoFormat? LastFormat { get; private set; }

        /// <summary>
        /// Records the last format, including null.
        /// </summary>
        public void Reset(VideoFormat? format) => LastFormat = format;

        public void Present(VideoFrame frame)
        {
            // Present and Shown share the same lock, so a copy taken by the test never sees a list
            // half-updated.
            lock (_shown) _shown.Add(frame.Pts);
        }

        public List<TimeSpan> Shown()
        {
            // Returns a copy, so the caller can enumerate it while frames keep arriving.
            lock (_shown) return [.. _shown];
        }
    }
}
