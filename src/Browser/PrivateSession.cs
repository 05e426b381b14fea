using CefSharp;

namespace eldeDor.Browser;

// One in-memory request context shared by every private window and released
// when the last one closes.
//
// Sharing one that leaks past the last close would let a later private
// window see the earlier one's cookies.
//
// The cache path is empty, so the context keeps everything in memory.
internal static class PrivateSession
{
    private static readonly object Gate = new();
    private static IRequestContext? _context;
    private static int _windowCount;

    internal static IRequestContext Acquire()
    {
        lock (Gate)
        {
            // The count goes up every time, even when the context already exists; each Acquire
            // must be paired with one Release.
            _windowCount++;
            return _context ??= RequestContext.Configure()
                .WithCachePath(string.Empty)
                .Create();
        }
    }

    internal static void Release()
    {
        IRequestContext? released = null;
        lock (Gate)
        {
            // The count never drops below zero, so an extra Release does no harm.
            if (_windowCount > 0)
            {
                _windowCount--;
            }

            if (_windowCount > 0 || _context is null)
            {
                return;
            }

            released = _context;
            _context = null;
        }

        // Dispose runs outside the lock, so a slow runtime teardown does not block Acquire or
        // Current.
        try
        {
            released.Dispose();
        }
        catch
        {
            // The runtime may already be shutting down and have released
            // the context itself.
        }

        // Passed sites from private windows are forgotten only once the whole private session
        // ends, not when one window closes.
        CertificatePolicy.ForgetPrivate();
    }

    internal static IRequestContext? Current
    {
        get
        {
            lock (Gate)
            {
                return _context;
            }
        }
    }

    internal static bool IsActive
    {
        get
        {
            lock (Gate)
            {
                return _context is not null;
            }
        }
    }
}
