using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CefSharp;
using CefSharp.Structs;

namespace eldeDor.Headless;

/// <summary>The off-screen browser's render handler: it keeps the latest frame while someone watches, and says when one arrives.</summary>
internal sealed class FrameSink : IRenderHandler
{
    private readonly int _width;
    private readonly int _height;
    private readonly Action _onFrame;
    private readonly object _gate = new();
    private byte[]? _frame;
    private int _frameWidth;
    private int _frameHeight;

    internal FrameSink(int width, int height, Action onFrame)
    {
        _width = width;
        _height = height;
        _onFrame = onFrame;
    }

    /// <summary>Frames are kept only while watched; turning it off lets the last one go.</summary>
    internal bool Watched
    {
        get { lock (_gate) return _watched; }
        set { lock (_gate) { _watched = value; if (!value) _frame = null; } }
    }

    private bool _watched;

    public Rect GetViewRect() => new(0, 0, _width, _height);

    public void OnPaint(PaintElementType type, Rect dirtyRect, IntPtr buffer, int width, int height)
    {
        if (type != PaintElementType.View) return;
        lock (_gate)
        {
            if (!_watched) return;
            var size = width * height * 4;
            if (_frame is null || _frame.Length != size) _frame = new byte[size];
            Marshal.Copy(buffer, _frame, 0, size);
            _frameWidth = width;
            _frameHeight = height;
        }
        _onFrame();
    }

    /// <summary>A copy of the latest frame, or null when none is kept.</summary>
    internal Bitmap? CopyLatest()
    {
        lock (_gate)
        {
            if (_frame is null) return null;
            var bitmap = new Bitmap(_frameWidth, _frameHeight, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, _frameWidth, _frameHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try { Marshal.Copy(_frame, 0, data.Scan0, _frame.Length); }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _watched = false;
            _frame = null;
        }
    }
}
