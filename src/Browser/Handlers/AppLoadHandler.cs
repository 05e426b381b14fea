/*
 * Turns a failed main frame load into the tab's error page. OnLoadError drops failures in other
 * frames and aborted loads, and Describe maps the error code to a localized sentence. The error
 * page is shown from work posted to the tab host, and the tab is resolved from the browser only
 * when that work runs.
 */
using System.Linq;
using CefSharp;
using CefSharp.WinForms.Handler;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// A failed main frame load shows the tab's own error page with a plain reason. Failures in
// other frames are left alone.
internal sealed class AppLoadHandler : LoadHandler
{
    private readonly BrowserTab _tab;

    internal AppLoadHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs e)
    {
        base.OnLoadError(chromiumWebBrowser, e);

        // Failures in frames other than the main frame don't replace the page.
        if (!e.Frame.IsMain) return;

        // Aborted is a load that was stopped or replaced; there is no error to name.
        if (e.ErrorCode == CefErrorCode.Aborted) return;

        App.Diagnostics.Step($"load: error {e.ErrorCode} {e.FailedUrl}");

        // These are read from the event args before posting, so the posted work uses only these
        // locals.
        var browser = e.Browser;
        var url = e.FailedUrl;
        var reason = Describe(e.ErrorCode, e.ErrorText);
        // Resolve runs on the host's thread at that moment, so a popup's error lands on the tab it
        // belongs to then.
        _tab.Host?.Post(() => BrowserTab.Resolve(browser, _tab).ShowError(url, reason));
    }

    private static string Describe(CefErrorCode code, string? raw)
    {
        // Codes without their own sentence fall back to CEF's text with the code after it, e.g.
        // raw "Failed" with code X gives "Failed (X)". With empty raw text, only the code's name
        // is shown.
        return code switch
        {
            CefErrorCode.UnknownUrlScheme => App.Locale.T("eldeDor does not know how to open that kind of address."),
            CefErrorCode.BlockedByClient => App.Locale.T("The request was blocked."),
            CefErrorCode.NameNotResolved => App.Locale.T("That address could not be found (DNS lookup failed)."),
            CefErrorCode.InternetDisconnected => App.Locale.T("No internet connection."),
            CefErrorCode.ConnectionRefused => App.Locale.T("The server refused the connection."),
            CefErrorCode.ConnectionClosed => App.Locale.T("The connection was closed unexpectedly."),
            CefErrorCode.ConnectionReset => App.Locale.T("The connection was reset."),
            CefErrorCode.TimedOut or CefErrorCode.ConnectionTimedOut => App.Locale.T("The server took too long to respond."),
            CefErrorCode.EmptyResponse => App.Locale.T("The server sent no data."),
            CefErrorCode.SslProtocolError => App.Locale.T("There was a problem with the site's security certificate."),
            CefErrorCode.CertCommonNameInvalid => App.Locale.T("The site's certificate does not match its address."),
            CefErrorCode.CertDateInvalid => App.Locale.T("The site's certificate has expired or is not yet valid."),
            CefErrorCode.CertAuthorityInvalid => App.Locale.T("The site's certificate is not from a trusted authority."),
            CefErrorCode.CertRevoked => App.Locale.T("The site's certificate has been revoked."),
            CefErrorCode.TooManyRedirects => App.Locale.T("The page redirected too many times."),
            CefErrorCode.FileNotFound => App.Locale.T("That file does not exist."),
            CefErrorCode.Aborted => App.Locale.T("The request was cancelled."),
            _ => string.IsNullOrWhiteSpace(raw)
                ? code.ToString()
                : $"{raw} ({code})",
        };
    }
}
