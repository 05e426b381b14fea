using CefSharp;
using CefSharp.WinForms;
using eldeDor.App;
using eldeDor.InternalPages;

namespace eldeDor.Browser;

// Initializes the CefSharp runtime exactly once per process.
//
// Cef.Initialize must not be called from multiple places — double
// initialization throws and crashes at startup. All initialization is
// funneled through Initialize() here. Shutdown() runs on application exit
// via Cef.Shutdown.
internal static class CefBootstrap
{
    private static bool _initialized;

    // Returns true when the runtime is ready. Safe to call repeatedly.
    internal static bool Initialize()
    {
        // Either flag counts: the runtime may have been started elsewhere in the process, and
        // calling Cef.Initialize a second time throws.
        if (_initialized || Cef.IsInitialized == true)
        {
            return true;
        }

        // The data directory comes first because CachePath and LogPath both sit beneath it.
        AppInfo.EnsureDataDir();

        // CachePath must exist before Initialize, or the runtime falls back
        // to in-memory storage. Cookies and localStorage both live under it,
        // so without this step a session never survives a restart.
        Directory.CreateDirectory(AppInfo.CachePath);
        // Rotation has to happen before Initialize, since after that CEF holds the log file open.
        RotateLog();

        CefSettings settings = new CefSettings
        {
            CachePath = AppInfo.CachePath,
            LogFile = AppInfo.LogPath,
            LogSeverity = LogSeverity.Error,
        };

        // eldedor:// must be registered here, before Initialize, as a
        // standard, secure, local scheme. Registering a custom scheme after
        // the context exists does not work, and without IsStandard pages
        // under it cannot carry relative subresource URLs — no stylesheet,
        // font, or image would resolve.
        settings.RegisterScheme(new CefCustomScheme
        {
            SchemeName = "eldedor",
            IsStandard = true,
            IsSecure = true,
            IsLocal = true,
            SchemeHandlerFactory = new EldeDorSchemeHandlerFactory(),
        });

        Diagnostics.Step("cef: initialize");
        // A false return leaves _initialized unset, so a later call will try again.
        bool ok = Cef.Initialize(settings);
        Diagnostics.Step(ok ? "cef: initialized" : "cef: initialize FAILED");
        if (!ok)
        {
            return false;
        }

        _initialized = true;
        return true;
    }

    // Idempotent. Called on UI-thread application exit.
    internal static void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        // The flag is cleared before Cef.Shutdown so that a second call returns early even when
        // the first one threw.
        _initialized = false;
        Diagnostics.Step("cef: shutdown");

        try
        {
            Cef.Shutdown();
        }
        catch
        {
            // Nothing here can be acted on, and this runs under application
            // exit where a throw would mask the real reason the app closed.
        }

        Diagnostics.Step("cef: shutdown done");
    }

    // Moves a log that has grown past five megabytes aside before CEF opens
    // it. One level is kept — enough to show what led up to a crash without
    // the log growing without bound across years of sessions.
    private static void RotateLog()
    {
        try
        {
            string log = AppInfo.LogPath;
            if (!File.Exists(log))
            {
                return;
            }

            // 5 * 1024 * 1024 is 5,242,880 bytes; a log below that size is left alone.
            if (new FileInfo(log).Length < 5 * 1024 * 1024)
            {
                return;
            }

            string stale = log + ".1";
            // File.Move does not overwrite by default, so the previous ".1" copy is deleted first.
            if (File.Exists(stale))
            {
                File.Delete(stale);
            }

            File.Move(log, stale);
        }
        catch (IOException)
        {
            // The file may still be open by a live CEF process. Rotation is
            // cosmetic; never let it stop the runtime from initializing.
        }
    }
}
