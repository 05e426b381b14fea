using System;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Handler;
using eldeDor.Storage;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// A page asking for something on the machine. Only location can be granted, and only after the
// settings, a remembered answer or the person allow it. Every other request is denied.
internal sealed class AppPermissionHandler : PermissionHandler
{
    private readonly BrowserTab _tab;

    internal AppPermissionHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override bool OnShowPermissionPrompt(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        ulong promptId,
        string requestingOrigin,
        PermissionRequestType requestedPermissions,
        IPermissionPromptCallback callback)
    {
        App.Diagnostics.Step($"permission: prompt {requestedPermissions} {requestingOrigin}");
        // Only a request for location alone is considered; any mix with other permissions is
        // denied.
        if (requestedPermissions != PermissionRequestType.Geolocation)
            return Finish(callback, PermissionRequestResult.Deny);

        var host = _tab.Host;
        var origin = UrlHelper.Origin(requestingOrigin);
        // An origin that cannot be read is denied, as there is nothing to remember or show.
        if (host == null || origin == null)
            return Finish(callback, PermissionRequestResult.Deny);

        host.Post(() =>
        {
            var tab = BrowserTab.Resolve(browser, _tab);
            Decide(tab.Host ?? host, tab, promptId, origin, callback);
        });
        // True tells CEF the prompt is ours; the callback is answered later from the UI thread.
        return true;
    }

    protected override void OnDismissPermissionPrompt(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        ulong promptId,
        PermissionRequestResult result)
    {
        var host = _tab.Host;
        if (host == null)
            return;

        host.Post(() =>
        {
            var tab = BrowserTab.Resolve(browser, _tab);
            (tab.Host ?? host).CancelLocation(tab, promptId);
        });
    }

    private static void Decide(ITabHost host, BrowserTab tab, ulong promptId, string origin, IPermissionPromptCallback callback)
    {
        // Turning location off in settings refuses every site, whatever was remembered.
        if (!Vault.Current.Settings.LocationEnabled)
        {
            Refuse(tab, origin, callback);
            return;
        }

        // A private tab has no memory, in either direction: nothing is remembered, and a
        // remembered "always" is no answer for one either.
        var remembered = tab.IsPrivate ? null : Vault.Current.LocationDecision(origin);
        if (remembered.HasValue)
        {
            if (remembered.Value) Grant(tab, origin, callback);
            else Refuse(tab, origin, callback);
        }
        else
        {
            // The question is asked by the host; the answer comes back through Apply.
            host.AskLocation(tab, promptId, origin, choice => Apply(tab, origin, choice, callback));
        }
    }

    private static void Apply(BrowserTab tab, string origin, LocationChoice choice, IPermissionPromptCallback callback)
    {
        // Only the standing answers are kept; a one-off is about one question and nothing more.
        if (!tab.IsPrivate && choice is LocationChoice.Always or LocationChoice.Never)
            Vault.Current.SetLocationDecision(origin, choice == LocationChoice.Always);

        if (choice is LocationChoice.Once or LocationChoice.Always)
            Grant(tab, origin, callback);
        else
            Refuse(tab, origin, callback);
    }

    private static void Grant(BrowserTab tab, string origin, IPermissionPromptCallback callback)
    {
        // Fire and forget: GrantAsync handles its own failure by refusing.
        _ = GrantAsync(tab, origin, callback);
    }

    // Windows is asked for location access before the page gets it; without that access the page
    // is refused.
    private static async Task GrantAsync(BrowserTab tab, string origin, IPermissionPromptCallback callback)
    {
        var access = LocationAccess.Unavailable;
        // A failing Windows request is treated as unavailable, which refuses the page.
        try { access = await WindowsLocation.RequestAccessAsync(); } catch (Exception) { }

        if (access != LocationAccess.Allowed)
        {
            Refuse(tab, origin, callback);
            return;
        }

        tab.NoteLocationUsed(origin);
        Finish(callback, PermissionRequestResult.Accept);
    }

    private static void Refuse(BrowserTab tab, string origin, IPermissionPromptCallback callback)
    {
        tab.NoteLocationRefused(origin);
        Finish(callback, PermissionRequestResult.Deny);
    }

    private static bool Finish(IPermissionPromptCallback callback, PermissionRequestResult result)
    {
        App.Diagnostics.Step($"permission: answer {result}");
        // Disposing right after answering makes each callback answered once.
        using (callback)
            callback.Continue(result);
        return true;
    }
}
