using CefSharp;
using CefSharp.Enums;

namespace eldeDor.Browser;

/// <summary>
/// Location rules go through CefSharp's own preferences API and nothing else.
///
/// CefSharp owns the preferences document; this is a convenience front door
/// over it, which is all it is.
/// </summary>
internal static class LocationSettings
{
    /// <summary>True when already on CEF's UI thread.</summary>
    internal static bool OnCefThread => Cef.CurrentlyOnThread(CefThreadIds.TID_UI);

    /// <summary>
    /// Preferences calls must run on CEF's UI thread. Work is run directly
    /// when already there and queued to it otherwise.
    /// </summary>
    internal static void Post(Action work)
    {
        // When already on the UI thread, the work runs inline and synchronously; otherwise it runs
        // later, so callers must not rely on it having finished.
        if (OnCefThread)
        {
            work();
            return;
        }

        try
        {
            Cef.UIThreadTaskFactory.StartNew(work);
        }
        catch (Exception)
        {
            // No UI thread means CEF is already shutting down. Drop the
            // write rather than talk into a dead runtime.
        }
    }

    /// <summary>
    /// Writes the explicit origin/origin allow/block entry for geolocation.
    /// </summary>
    internal static void Write(IRequestContext? context, string origin, ContentSettingValues value)
    {
        // An empty origin would write a rule for every site, so it is skipped.
        if (context is null || string.IsNullOrEmpty(origin))
        {
            return;
        }

        try
        {
            // The same origin is used as both the primary and the secondary pattern, so the rule
            // applies only to that exact origin.
            context.SetContentSetting(origin, origin, ContentSettingTypes.Geolocation, value);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
