/*
 * Plays one source at a time. A worker decodes the audio into the IAudioSink (whose output
 * position is the clock), a second decodes the video into a small queue and a third hands each
 * frame to the renderer when the clock reaches it. The state machine, open, seek and end of media
 * are reported through events; the workers raise theirs (Ended, Error) on their own threads.
 */
using System.Threading.Channels;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playback.Video;

namespace MpcNe.Playback;

public sealed class MediaPlayer : IDisposable
{
    private const int VideoQueueCapacity = 8;
    private const string LogTag = "[MediaPlayer]";
    private static readonly TimeSpan s_pollInterval = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan s_defaultLateTolerance = TimeSpan.FromMilliseconds(40);

    private readonly IAudioSink _sink;
    private readonly IVideoRenderer _renderer;
    // Serializes the control calls against an open installing its source from a worker.
    private readonly object _sync = new();
    // Guards State, so a worker reporting Ended or Error cannot outlive the cancel of its run.
    private readonly object _stateLock = new();
    private PlaybackState _state = PlaybackState.Idle;
    private Source? _source;
    private Run? _run;
    private CancellationTokenSource? _openCts;
    private long _openGeneration;
    private long _latestAudioPtsTicks = long.MinValue;
    private double _volume;
    private bool _disposed;

    public MediaPlayer(IAudioSink sink, IVideoRenderer renderer)
    {
        _sink = sink;
        _renderer = renderer;
        _volume = sink.Volume;
        Clock = new MediaClock(sink);
    }

    public event EventHandler<PlaybackState>? StateChanged;

    /// <summary>Raised on the caller's context once OpenAsync has the source ready.</summary>
    public event EventHandler? MediaOpened;

    public event EventHandler? Seeked;

    /// <summary>Raised on the audio worker once the audio has played out and the video is drained.</summary>
    public event EventHandler? MediaEnded;

    /// <summary>Raised on a worker when decoding or output fails during playback.</summary>
    public event EventHandler<Exception>? ErrorOccurred;

    public PlaybackState State
    {
        get { lock (_stateLock) return _state; }
    }

    public IAudioSink Sink => _sink;

    public MediaClock Clock { get; }

    /// <summary>Counts the open requests (and closes); an open whose number is no longer current was superseded.</summary>
    public long OpenGeneration => Interlocked.Read(ref _openGeneration);

    public string? CurrentPath { get; private set; }

    public string? CurrentDisplayTitle { get; private set; }

    public string? CurrentSourceLabel { get; private set; }

    public string? CurrentOriginUrl { get; private set; }

    public bool HasVideo => _source?.Video is not null;

    public VideoFormat? VideoFormat => _source?.Video?.Format;

    public byte[]? CoverArtBytes => _source?.Audio.CoverArtBytes;

    public IReadOnlyList<VideoChapter> Chapters =>
        _source is not { } source ? []
        : source.Audio.Chapters.Count > 0 ? source.Audio.Chapters
        : source.Video?.Chapters ?? [];

    public TimeSpan Duration
    {
        get
        {
            if (_source is not { } source) return TimeSpan.Zero;
            var video = source.Video?.Duration ?? TimeSpan.Zero;
            return source.Audio.Duration > video ? source.Audio.Duration : video;
        }
    }

    public TimeSpan Position
    {
        get
        {
            if (_source is null) return TimeSpan.Zero;
            var now = Clock.Now;
            var duration = Duration;
            if (now < TimeSpan.Zero) return TimeSpan.Zero;
            return duration > TimeSpan.Zero && now > duration ? duration : now;
        }
    }

    /// <summary>Time of the audio block the worker read last, or null before the first.</summary>
    public TimeSpan? LatestAudioPacketPts
    {
        get
        {
            var ticks = Interlocked.Read(ref _latestAudioPtsTicks);
            return ticks == long.MinValue ? null : TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>Linear gain, 0 to 1.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0.0, 1.0);
            _sink.Volume = (float)_volume;
        }
    }

    public Task OpenAsync(string path) => OpenAsync(path, path, null, null, null, null, null);

    /// <summary>
    /// Opens a source whose video and audio may come from different URLs (the same path for a
    /// local file; a DVD .IFO plays its title set). Ends in Ready with MediaOpened raised. A video
    /// that fails to open leaves an audio-only playback unless <paramref name="shouldRetryVideoOpen"/>
    /// accepts the failure, which is then thrown. A failure either predicate accepts is one the
    /// caller retries, so it leaves the player Idle instead of Error. An open superseded by a newer
    /// OpenAsync or Close throws <see cref="MediaOpenSupersededException"/>.
    /// </summary>
    public async Task OpenAsync(string videoPath, string audioPath, string? title, string? sourceLabel,
        string? originUrl, Func<Exception, bool>? shouldRetryVideoOpen, Func<Exception, bool>? shouldRetryAudioOpen,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        long generation;
        CancellationTokenSource openCts;
        lock (_sync)
        {
            generation = Interlocked.Increment(ref _openGeneration);
            _openCts?.Cancel();
            _openCts = openCts = new CancellationTokenSource();
            TearDown();
            CurrentPath = videoPath;
            CurrentDisplayTitle = title;
            CurrentSourceLabel = sourceLabel;
            CurrentOriginUrl = originUrl;
            Interlocked.Exchange(ref _latestAudioPtsTicks, long.MinValue);
            SetState(PlaybackState.Loading);
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(openCts.Token, cancellationToken);
        var token = linked.Token;
        Run? run = null;
        try
        {
            run = await Task.Run(() => OpenAndInstall(generation, videoPath, audioPath, shouldRetryVideoOpen, token));
            if (run.Frames is { } frames)
            {
                await DiagnosticPrimer.WaitAsync(frames.Reader, token);
            }

            ThrowIfSuperseded(generation);
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                if (generation != OpenGeneration) throw new MediaOpenSupersededException();
                if (run is null)
                {
                    bool retried = shouldRetryVideoOpen?.Invoke(ex) == true || shouldRetryAudioOpen?.Invoke(ex) == true;
                    AsioDiagnosticLog.Line($"{LogTag} open failed ({(retried ? "retryable" : "final")}): {ex.GetType().Name}: {ex.Message}");
                    SetState(retried ? PlaybackState.Idle : PlaybackState.Error);
                }
            }

            throw;
        }
        finally
        {
            // The first frame may now be shown: after MediaOpened, so the window sees it after its own reset.
            run?.PresentGate.Set();
        }
    }

    private Run OpenAndInstall(long generation, string videoPath, string audioPath,
        Func<Exception, bool>? shouldRetryVideoOpen, CancellationToken token)
    {
        var source = OpenSource(videoPath, audioPath, shouldRetryVideoOpen, token);
        lock (_sync)
        {
            try
            {
                ThrowIfSuperseded(generation);
                token.ThrowIfCancellationRequested();
                _sink.Open(source.Audio.Format);
                _sink.Volume = (float)_volume;
            }
            catch
            {
                source.Dispose();
                throw;
            }

            _source = source;
            Clock.Restart(TimeSpan.Zero);
            _renderer.Reset(source.Video?.Format);
            AsioDiagnosticLog.Line($"{LogTag} opened '{videoPath}' audio={source.Audio.Format.SampleRate}Hz/" +
                $"{source.Audio.Format.Channels}ch/{source.Audio.Format.SampleType} " +
                $"video={(source.Video is { } video ? $"{video.Format.Width}x{video.Format.Height}" : "none")} " +
                $"duration={Duration.TotalSeconds:F3}s");
            SetState(PlaybackState.Ready);
            return StartWorkers(source, presentNow: false);
        }
    }

    private static Source OpenSource(string videoPath, string audioPath,
        Func<Exception, bool>? shouldRetryVideoOpen, CancellationToken token)
    {
        string audioSource = audioPath;
        VobNavigationTimeline? timeline = null;
        if (DvdVobSet.TryResolve(audioPath) is { } vobSet)
        {
            audioSource = vobSet.ConcatUrl;
            timeline = VobNavigationTimeline.TryStart(vobSet.VobPaths);
        }

        FFmpegAudioDecoder? audio = null;
        try
        {
            audio = new FFmpegAudioDecoder(audioSource, timeline);
            token.ThrowIfCancellationRequested();

            bool sameSource = string.Equals(videoPath, audioPath, StringComparison.Ordinal);
            FFmpegVideoDecoder? video = null;
            try
            {
                video = FFmpegVideoDecoder.TryOpen(sameSource ? audioSource : videoPath, sameSource ? timeline : null, "video");
            }
            catch (Exception ex) when (shouldRetryVideoOpen?.Invoke(ex) != true)
            {
                AsioDiagnosticLog.Line($"{LogTag} video open failed, playing audio only: {ex.GetType().Name}: {ex.Message}");
            }

            return new Source(audio, video, timeline);
        }
        catch
        {
            audio?.Dispose();
            timeline?.Dispose();
            throw;
        }
    }

    /// <summary>Starts (Ready, Paused) or resumes playback; from Stopped or Ended it starts over.</summary>
    public void Play()
    {
        lock (_sync)
        {
            switch (State)
            {
                case PlaybackState.Ready or PlaybackState.Paused:
                    break;
                case PlaybackState.Stopped or PlaybackState.Ended:
                    Restart(TimeSpan.Zero);
                    break;
                default:
                    return;
            }

            _sink.Play();
            SetState(PlaybackState.Playing);
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (State != PlaybackState.Playing) return;
            _sink.Pause();
            SetState(PlaybackState.Paused);
        }
    }

    /// <summary>Halts the workers and drops the queued audio; the source stays open at position zero.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            if (_source is null || State is not (PlaybackState.Ready or PlaybackState.Playing
                    or PlaybackState.Paused or PlaybackState.Ended))
            {
                return;
            }

            StopWorkers();
            _sink.Pause();
            _sink.Flush();
            Clock.Restart(TimeSpan.Zero);
            SetState(PlaybackState.Stopped);
        }
    }

    /// <summary>Moves to <paramref name="position"/>; from Stopped or Ended the player is left Paused there.</summary>
    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            var state = State;
            if (_source is not { Audio.CanSeek: true } || state is not (PlaybackState.Ready or PlaybackState.Playing
                    or PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Ended))
            {
                return;
            }

            var duration = Duration;
            if (position < TimeSpan.Zero) position = TimeSpan.Zero;
            if (duration > TimeSpan.Zero && position > duration) position = duration;
            if (state is PlaybackState.Stopped or PlaybackState.Ended)
            {
                _sink.Pause();
                state = PlaybackState.Paused;
            }

            Restart(position);
            // Also undoes an Ended the old run reported just before it was stopped.
            SetState(state);
        }

        Seeked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops the current source (and any open in flight) and leaves the player Closed.</summary>
    public void Close()
    {
        lock (_sync)
        {
            Interlocked.Increment(ref _openGeneration);
            _openCts?.Cancel();
            TearDown();
            _renderer.Reset(null);
            Clock.Restart(TimeSpan.Zero);
            CurrentPath = null;
            CurrentDisplayTitle = null;
            CurrentSourceLabel = null;
            CurrentOriginUrl = null;
            SetState(PlaybackState.Closed);
        }
    }

    /// <summary>Closes the source and disposes the sink, which lives as long as its player.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        Close();
        _disposed = true;
        _sink.Dispose();
    }

    private void ThrowIfSuperseded(long generation)
    {
        if (generation != OpenGeneration) throw new MediaOpenSupersededException();
    }

    private void SetState(PlaybackState state)
    {
        lock (_stateLock)
        {
            if (_state == state) return;
            _state = state;
        }

        StateChanged?.Invoke(this, state);
    }

    // Restarts the workers from position with an emptied sink (under _sync).
    private void Restart(TimeSpan position)
    {
        var source = _source!;
        StopWorkers();
        _sink.Flush();
        bool canSeek = source.Audio.CanSeek;
        if (canSeek)
        {
            source.Audio.Seek(position);
            if (source.Video is { CanSeek: true } video) video.Seek(position);
        }

        Clock.Restart(canSeek ? position : TimeSpan.Zero);
        StartWorkers(source, presentNow: true);
    }

    // Stops the workers and closes the source (under _sync).
    private void TearDown()
    {
        StopWorkers();
        if (_source is not { } source) return;
        _source = null;
        _sink.Pause();
        _sink.Flush();
        source.Dispose();
    }

    private Run StartWorkers(Source source, bool presentNow)
    {
        var run = new Run(source.Video is null ? null : Channel.CreateBounded<VideoFrame>(
            new BoundedChannelOptions(VideoQueueCapacity) { SingleReader = true, SingleWriter = true }));
        if (presentNow) run.PresentGate.Set();
        var token = run.Cts.Token;
        if (source.Video is { } video && run.Frames is { } frames)
        {
            var lateTolerance = video.Format.FrameInterval > TimeSpan.Zero ? video.Format.FrameInterval : s_defaultLateTolerance;
            run.DecodeTask = RunLong(() => DecodeVideo(video, frames.Writer, token));
            run.PresentTask = RunLong(() => PresentVideo(run, frames.Reader, lateTolerance, token));
        }

        run.AudioTask = RunLong(() => PlayAudio(run, source.Audio, token));
        _run = run;
        return run;
    }

    private void StopWorkers()
    {
        if (_run is not { } run) return;
        _run = null;
        lock (_stateLock)
        {
            run.Cts.Cancel();
        }

        Task.WaitAll(run.AudioTask, run.DecodeTask, run.PresentTask);
        if (run.Frames is { } frames)
        {
            while (frames.Reader.TryRead(out var frame)) frame.Dispose();
        }

        run.Cts.Dispose();
    }

    private static Task RunLong(Action action) =>
        Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    // Audio worker: decodes into the sink (the clock starts at its first block), then waits for
    // the sink and the video to play out.
    private void PlayAudio(Run run, FFmpegAudioDecoder audio, CancellationToken token)
    {
        try
        {
            bool first = true;
            while (!token.IsCancellationRequested && audio.TryReadBlock(out var pcm, out var pts))
            {
                Interlocked.Exchange(ref _latestAudioPtsTicks, pts.Ticks);
                if (first)
                {
                    Clock.Restart(pts);
                    first = false;
                }

                _sink.Write(pcm.Span, token);
            }

            // The end is reached by playing, not by a paused seek to it.
            while (!token.IsCancellationRequested && (_sink.BufferedDuration > TimeSpan.Zero || State != PlaybackState.Playing))
            {
                token.WaitHandle.WaitOne(s_pollInterval);
            }

            run.AudioDrained = true;
            run.PresentTask.Wait(token);
            lock (_stateLock)
            {
                if (token.IsCancellationRequested) return;
                _state = PlaybackState.Ended;
            }

            AsioDiagnosticLog.Line($"{LogTag} ended at {Clock.Now.TotalSeconds:F3}s");
            StateChanged?.Invoke(this, PlaybackState.Ended);
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            lock (_stateLock)
            {
                if (token.IsCancellationRequested) return;
                _state = PlaybackState.Error;
            }

            AsioDiagnosticLog.Line($"{LogTag} playback failed: {ex.GetType().Name}: {ex.Message}");
            StateChanged?.Invoke(this, PlaybackState.Error);
            ErrorOccurred?.Invoke(this, ex);
        }
    }

    // Video decode worker: fills the frame queue; a decode failure ends the video, not the playback.
    private static void DecodeVideo(FFmpegVideoDecoder video, ChannelWriter<VideoFrame> writer, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && video.TryReadFrame(out var frame))
            {
                if (frame is null) continue;
                try
                {
                    writer.WriteAsync(frame, token).AsTask().GetAwaiter().GetResult();
                }
                catch
                {
                    frame.Dispose();
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"{LogTag} video decode failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            writer.TryComplete();
        }
    }

    // Video presenter: shows each frame when the clock reaches it and drops the ones already
    // late. The first frame of a run is shown at once, so a paused seek shows its picture.
    private void PresentVideo(Run run, ChannelReader<VideoFrame> reader, TimeSpan lateTolerance, CancellationToken token)
    {
        try
        {
            run.PresentGate.Wait(token);
            bool first = true;
            while (reader.WaitToReadAsync(token).AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var frame))
                {
                    using (frame)
                    {
                        if (!WaitForPresentationTime(run, frame.Pts, first, lateTolerance, token)) continue;
                        _renderer.Present(frame);
                        first = false;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"{LogTag} video presentation failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // True when the frame is due; false to drop it (late, the audio played out, or cancelled).
    private bool WaitForPresentationTime(Run run, TimeSpan pts, bool first, TimeSpan lateTolerance, CancellationToken token)
    {
        while (!token.IsCancellationRequested && !run.AudioDrained)
        {
            var ahead = pts - Clock.Now;
            if (-ahead > lateTolerance) return false;
            if (first || ahead <= TimeSpan.Zero) return true;
            token.WaitHandle.WaitOne(ahead < s_pollInterval ? ahead : s_pollInterval);
        }

        return false;
    }

    /// <summary>The decoders of the open source.</summary>
    private sealed class Source(FFmpegAudioDecoder audio, FFmpegVideoDecoder? video, VobNavigationTimeline? timeline) : IDisposable
    {
        public FFmpegAudioDecoder Audio { get; } = audio;

        public FFmpegVideoDecoder? Video { get; } = video;

        public void Dispose()
        {
            Audio.Dispose();
            Video?.Dispose();
            timeline?.Dispose();
        }
    }

    /// <summary>One run of the workers, from an open or a seek until they are stopped.</summary>
    private sealed class Run(Channel<VideoFrame>? frames)
    {
        public CancellationTokenSource Cts { get; } = new();

        public Channel<VideoFrame>? Frames { get; } = frames;

        /// <summary>Holds the presenter until the open that started the run has raised MediaOpened.</summary>
        public ManualResetEventSlim PresentGate { get; } = new();

        public Task AudioTask { get; set; } = Task.CompletedTask;

        public Task DecodeTask { get; set; } = Task.CompletedTask;

        public Task PresentTask { get; set; } = Task.CompletedTask;

        public volatile bool AudioDrained;
    }
}
