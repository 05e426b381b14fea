using System.Collections.Generic;
using CefSharp;
using CefSharp.WinForms.Handler;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// Favicons and full screen. A full screen change goes to the tab the browser belongs to at the
// moment it happens.
internal sealed class AppDisplayHandler : DisplayHandler
{
    private readonly BrowserTab _tab;

    internal AppDisplayHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls)
    {
        base.OnFaviconUrlChange(chromiumWebBrowser, browser, urls);

        // No icon is fetched, cached, or tied to a site a private tab goes through.
        if (_tab.IsPrivate) return;

        // A popup shares its opener's handlers, so the icon belongs to the tab the browser
        // resolves to. Logged before fetching so the count shows even when the fetch finds nothing.
        var tab = BrowserTab.Resolve(browser, _tab);
        App.Diagnostics.Step($"favicon: urls x{urls?.Count ?? 0} for {tab.Url}");
        FaviconFetcher.Fetch(browser, tab.Url, urls);
    }

    protected override void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen)
    {
        base.OnFullscreenModeChange(chromiumWebBrowser, browser, fullscreen);
        // Resolved at the moment of the change, since a browser may have moved to another tab
        // since this handler was made.
        var tab = BrowserTab.Resolve(browser, _tab);
        tab.Host?.Post(() => tab.Host?.PageFullScreen(tab, fullscreen));
    }
}
