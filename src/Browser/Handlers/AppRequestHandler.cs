using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using CefSharp;
using CefSharp.WinForms.Handler;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// Certificate and navigation decisions are made for the tab the browser belongs to, and their
// effects are posted to the UI thread.
internal sealed class AppRequestHandler : IRequestHandler
{
    private readonly BrowserTab _tab;

    internal AppRequestHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    public bool OnBeforeBrowse(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        bool userGesture,
        bool isRedirect)
    {
        // A link that belongs to another program is not followed. The tab's host asks about it
        // instead and names the site that asked for it.
        var tab = BrowserTab.Resolve(browser, _tab);
        var url = request.Url;
        // Foreign links are checked before anything else, even on redirects and in subframes.
        if (AppLinks.IsForeign(url))
        {
            // The frame's origin is preferred; the tab's address is used when the frame has no web
            // address.
            var asker = WebOrigin(frame.Url) ?? WebOrigin(tab.Url);
            tab.Host?.Post(() => tab.Host?.AskAppLink(tab, url, asker));
            // True cancels the navigation; the host decides what happens with the link.
            return true;
        }

        // Only main frame navigations may be held back for a certificate question.
        return frame.IsMain && CertificatePolicy.MustAsk(tab, url);
    }

    // The origin of the site that asked. Only a web address has one; anything else gives null.
    private static string? WebOrigin(string? url)
    {
        if (!UrlHelper.IsWebAddress(url)) return null;
        return UrlHelper.Origin(url!);
    }

    // If a page opens a link in a new tab, window or popup, the host opens it, as long as the page
    // may open that link. Every other way of opening is left to CEF.
    public bool OnOpenUrlFromTab(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        string targetUrl,
        WindowOpenDisposition targetDisposition,
        bool userGesture)
    {
        if (string.IsNullOrWhiteSpace(targetUrl)) return false;

        var source = BrowserTab.Resolve(browser, _tab);

        // A page may only open what it would be allowed to open from a link of its own.
        if (targetDisposition is WindowOpenDisposition.NewForegroundTab
            or WindowOpenDisposition.NewBackgroundTab
            or WindowOpenDisposition.NewWindow
            or WindowOpenDisposition.NewPopup)
        {
            // A refused open is reported as handled, so CEF does not open it either.
            if (!UrlHelper.IsOpenableFrom(targetUrl, frame?.Url)) return true;
        }

        switch (targetDisposition)
        {
            // A foreground tab is selected at once; a background tab opens beside its opener.
            case WindowOpenDisposition.NewForegroundTab:
                source.Host?.Post(() => source.Host?.OpenInNewTab(targetUrl, foreground: true, opener: source));
                return true;
            case WindowOpenDisposition.NewBackgroundTab:
                source.Host?.Post(() => source.Host?.OpenInNewTab(targetUrl, foreground: false, opener: source));
                return true;
            case WindowOpenDisposition.NewWindow:
            case WindowOpenDisposition.NewPopup:
                source.Host?.Post(() => source.Host?.OpenInNewWindow(targetUrl));
                return true;
        }

        return false;
    }

    public bool OnCertificateError(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        CefErrorCode errorCode,
        string requestUrl,
        ISslInfo sslInfo,
        IRequestCallback callback)
    {
        return CertificatePolicy.Decide(BrowserTab.Resolve(browser, _tab), requestUrl, errorCode, callback);
    }

    // The program never asks the user for credentials.
    public bool GetAuthCredentials(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        string originUrl,
        bool isProxy,
        string host,
        int port,
        string realm,
        string scheme,
        IAuthCallback callback)
    {
        // False cancels the request, so a page asking for a login fails instead of prompting.
        return false;
    }

    public bool OnSelectClientCertificate(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        bool isProxy,
        string host,
        int port,
        X509Certificate2Collection certificates,
        ISelectClientCertificateCallback callback)
    {
        // False lets CEF choose the default behaviour for client certificates.
        return false;
    }

    public bool OnBeforeResourceLoad(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        IRequestCallback callback)
    {
        return false;
    }

    public IResourceRequestHandler? GetResourceRequestHandler(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        bool isNavigation,
        bool isDownload,
        string requestInitiator,
        ref bool disableDefaultHandling)
    {
        // Null keeps CEF's default resource handling.
        return null;
    }

    public bool OnQuotaRequest(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        string originUrl,
        long newSize,
        IRequestCallback callback)
    {
        return false;
    }

    public void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {
    }

    public void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath)
    {
    }

    public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {
    }

    public void OnResourceRedirect(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        IResponse response,
        ref string newUrl)
    {
    }

    public void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls)
    {
    }

    public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorString)
    {
        App.Diagnostics.Step($"renderer: terminated {status} {errorCode} {errorString}");
        // The crash is shown as an error page in whichever tab holds the browser when the post
        // runs.
        _tab.Host?.Post(() =>
                            {
                                var tab = BrowserTab.Resolve(browser, _tab);
                                tab.ShowError(tab.Url, App.Locale.T("The page crashed ({status}).", ("status", status.ToString())));
                            });
    }
}
