/*
 * What the WASAPI and ASIO sinks share: the bounded PCM queue the player writes into, the volume
 * stage, the generation count, and the output position worked out from what the device took out
 * of the queue less what it still holds unplayed. Each sink adds its device: how to open it on the
 * queue's samples, start, pause and empty it, and how much audio it holds.
 */
using System.Runtime.ExceptionServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MpcNe.Playback.Output;

public abstract class QueuedAudioSink : IAudioSink
{
    private static readonly TimeSpan s_queueLength = TimeSpan.FromSeconds(1);

    private readonly object _lock = new();
    private PcmQueue? _queue;
    private VolumeSampleProvider? _volumeStage;
    private float _volume = 1f;
    private int _generation;
    private bool _playing;
    private bool _disposed;
    private volatile Exception? _deviceError;

    public AudioFormat? CurrentFormat { get; private set; }

    public abstract (int rate, int bits, bool isFloat)? DeviceFormat { get; }

    public virtual int? DeviceOutputSampleRate => null;

    public virtual bool RequiresReinitForCurrentSettings => false;

    public int Generation => Volatile.Read(ref _generation);

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_volumeStage is { } stage)
            {
                stage.Volume = _volume;
            }
        }
    }

    public TimeSpan OutputPosition => TimeSpan.FromSeconds(Measure().played);

    public TimeSpan BufferedDuration
    {
        get
        {
            var (written, played) = Measure();
            return TimeSpan.FromSeconds(Math.Max(0, written - played));
        }
    }

    public void Open(AudioFormat format)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _playing = false;
            _queue?.Clear();
            _queue = null;
            _deviceError = null;
            Interlocked.Increment(ref _generation);

            var queue = new PcmQueue(format, s_queueLength);
            var volumeStage = new VolumeSampleProvider(queue.ToSampleProvider()) { Volume = _volume };
            OpenDevice(format, volumeStage);
            _volumeStage = volumeStage;
            _queue = queue;
            CurrentFormat = format;
        }
    }

    public void Write(ReadOnlySpan<byte> pcm, CancellationToken cancellationToken)
    {
        var queue = _queue;
        if (queue is null)
        {
            return;
        }
        int generation = Generation;
        queue.Write(pcm, cancellationToken, () => Generation == generation && !_disposed && _deviceError is null);
        if (_deviceError is { } error)
        {
            ExceptionDispatchInfo.Throw(error);
        }
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_queue is null || _playing)
            {
                return;
            }
            StartDevice();
            _playing = true;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_queue is null || !_playing)
            {
                return;
            }
            PauseDevice();
            _playing = false;
        }
    }

    public void Flush()
    {
        lock (_lock)
        {
            Interlocked.Increment(ref _generation);
            if (_queue is not { } queue)
            {
                return;
            }
            StopDeviceForFlush();
            queue.Clear();
            RestartDeviceAfterFlush(_playing);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _playing = false;
            _queue?.Clear();
            _queue = null;
            CloseDevice();
        }
    }

    /// <summary>
    /// Opens the device (or makes the open one ready) on <paramref name="source"/>: the queue's
    /// samples, at the source rate and channel count, volume applied. Throws when it cannot.
    /// </summary>
    protected abstract void OpenDevice(AudioFormat format, ISampleProvider source);

    protected abstract void StartDevice();

    protected abstract void PauseDevice();

    /// <summary>Stops the device taking samples so the queue can be emptied.</summary>
    protected abstract void StopDeviceForFlush();

    /// <summary>Lets the device take samples again from the emptied queue, playing when it played.</summary>
    protected abstract void RestartDeviceAfterFlush(bool playing);

    protected abstract void CloseDevice();

    /// <summary>The device stopped with <paramref name="error"/>: the blocked or next Write throws it, until the next Open.</summary>
    protected void ReportDeviceError(Exception error) => _deviceError = error;

    /// <summary>Seconds of audio the device has taken but not yet played.</summary>
    protected abstract double DevicePendingSeconds { get; }

    // Played = taken from the queue less what the device still holds; silence given after the
    // last real sample is played before nothing, so it is taken off what the device holds.
    private (double written, double played) Measure()
    {
        if (_queue is not { } queue)
        {
            return (0, 0);
        }
        var (written, consumed, trailingSilence) = queue.Snapshot();
        double pendingAudio = Math.Max(0, DevicePendingSeconds - trailingSilence);
        return (written, Math.Max(0, consumed - pendingAudio));
    }
}
