/*
 * The app's video renderer: copies each frame the player presents (on its video thread) and
 * writes it into a WriteableBitmap on the UI thread. It hands the bitmap out through
 * BitmapChanged whenever it makes a new one (first frame of a source, size change) and the
 * source's rotation through RotationChanged; it has no host element of its own.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Video;

namespace MpcNe.Rendering;

public sealed class WpfVideoRenderer : IVideoRenderer
{
    private readonly Dispatcher _dispatcher;
    private readonly object _lock = new();
    // Filled by Present on the video thread.
    private byte[] _back = [];
    private int _backWidth;
    private int _backHeight;
    private int _backStride;
    private bool _backReady;
    private bool _updateQueued;
    // What the bitmap shows; touched on the UI thread only.
    private byte[] _front = [];
    private int _frontWidth;
    private int _frontHeight;
    private int _frontStride;
    private WriteableBitmap? _bitmap;
    // The bitmap's DPI, which makes its size in device-independent units the display size.
    private (double x, double y) _dpi = (96, 96);

    public WpfVideoRenderer(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>Raised on the UI thread with each new bitmap the frames are written into.</summary>
    public event EventHandler<ImageSource>? BitmapChanged;

    /// <summary>Raised with the clockwise rotation (degrees) a newly opened video asks for.</summary>
    public event EventHandler<int>? RotationChanged;

    /// <summary>Null: this renderer only hands out bitmaps, the window shows them.</summary>
    public FrameworkElement? HostElement => null;

    public void Reset(VideoFormat? format)
    {
        lock (_lock)
        {
            _backReady = false;
        }

        _dispatcher.BeginInvoke(() =>
        {
            // The next frame goes into a new bitmap, announced through BitmapChanged; anamorphic
            // video (a DVD's 720x480 at 16:9) is stretched to its display size through the DPI.
            _bitmap = null;
            _frontWidth = 0;
            if (format is not null)
            {
                _dpi = (96.0 * format.Width / format.EffectiveDisplayWidth, 96.0 * format.Height / format.EffectiveDisplayHeight);
            }
        });
        if (format is not null)
        {
            RotationChanged?.Invoke(this, format.RotationDegrees);
        }
    }

    public void Present(VideoFrame frame)
    {
        int length = frame.Stride * frame.Height;
        lock (_lock)
        {
            if (_back.Length < length) _back = new byte[length];
            Buffer.BlockCopy(frame.Bgra, 0, _back, 0, length);
            _backWidth = frame.Width;
            _backHeight = frame.Height;
            _backStride = frame.Stride;
            _backReady = true;
            if (_updateQueued) return;
            _updateQueued = true;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ShowLatestFrame));
    }

    /// <summary>A copy of the frame on screen (BGRA, unrotated); false when none is shown.</summary>
    public bool TryCaptureCurrentFrame(out byte[] bgra, out int width, out int height, out int stride)
    {
        if (_bitmap is null || _frontWidth == 0)
        {
            bgra = [];
            width = height = stride = 0;
            return false;
        }

        width = _frontWidth;
        height = _frontHeight;
        stride = _frontStride;
        bgra = _front.AsSpan(0, stride * height).ToArray();
        return true;
    }

    private void ShowLatestFrame()
    {
        lock (_lock)
        {
            _updateQueued = false;
            if (!_backReady) return;
            _backReady = false;
            (_front, _back) = (_back, _front);
            _frontWidth = _backWidth;
            _frontHeight = _backHeight;
            _frontStride = _backStride;
        }

        bool created = false;
        if (_bitmap is null || _bitmap.PixelWidth != _frontWidth || _bitmap.PixelHeight != _frontHeight)
        {
            _bitmap = new WriteableBitmap(_frontWidth, _frontHeight, _dpi.x, _dpi.y, PixelFormats.Bgra32, null);
            created = true;
        }

        _bitmap.WritePixels(new Int32Rect(0, 0, _frontWidth, _frontHeight), _front, _frontStride, 0);
        if (created)
        {
            BitmapChanged?.Invoke(this, _bitmap);
        }
    }
}
