/*
 * Adds link entries to the page's right-click menu and carries them out when one is picked.
 * OnBeforeContextMenu builds the entries from the link and the address it was found on, and
 * OnContextMenuCommand checks that same address again before it acts. Opening a link and copying
 * its address are posted to the tab host's thread. Download goes through DownloadCenter and then
 * CEF, so the download handler knows to ask where to save.
 */
using System.Runtime.InteropServices;
using CefSharp;
using CefSharp.Handler;
using eldeDor.App;
using eldeDor.Ui;
using WinForms = System.Windows.Forms;

namespace eldeDor.Browser.Handlers;

// The right-click menu over a link gets only the entries that fit that link. A link the page may
// open can be opened in a new tab or window. A downloadable link can be downloaded. Any link's
// address can be copied.
internal sealed class AppContextMenuHandler : ContextMenuHandler
{
    /// <summary>
    /// Command ids of the added entries; OnContextMenuCommand matches on these values, so each must
    /// differ from the others.
    /// </summary>
    private const CefMenuCommand OpenLinkInNewTab = (CefMenuCommand)26500;
    private const CefMenuCommand OpenLinkInNewWindow = (CefMenuCommand)26501;
    private const CefMenuCommand CopyLinkAddress = (CefMenuCommand)26502;
    private const CefMenuCommand DownloadLinkAs = (CefMenuCommand)26503;

    private readonly BrowserTab _tab;

    internal AppContextMenuHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnBeforeContextMenu(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IContextMenuParams parameters,
        IMenuModel model)
    {
        var link = parameters?.LinkUrl;
        if (!string.IsNullOrWhiteSpace(link))
        {
            var at = 0;
            // Entries are inserted from index 0, so they sit above CEF's own items. For an
            // openable web link, the order is new tab (0), new window (1), copy (2), download (3)
            // and a separator at 4. A link that can't be opened and isn't a web address gets copy
            // (0) and a separator at 1.
            if (UrlHelper.IsOpenableFrom(link, LinkSource(parameters)))
            {
                model.InsertItemAt(at++, OpenLinkInNewTab, Locale.T("Open link in new &tab"));
                model.InsertItemAt(at++, OpenLinkInNewWindow, Locale.T("Open link in new &window"));
            }

            model.InsertItemAt(at++, CopyLinkAddress, Locale.T("&Copy link address"));
            if (UrlHelper.IsWebAddress(link)) model.InsertItemAt(at++, DownloadLinkAs, Locale.T("&Download link as..."));

            model.InsertSeparatorAt(at);
        }

        base.OnBeforeContextMenu(chromiumWebBrowser, browser, frame, parameters, model);
    }

    protected override bool OnContextMenuCommand(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IContextMenuParams parameters,
        CefMenuCommand commandId,
        CefEventFlags eventFlags)
    {
        var url = parameters?.LinkUrl;
        // The command runs for the tab this browser resolves to, which may not be the tab this
        // handler was built with.
        var source = BrowserTab.Resolve(browser, _tab);
        if (!string.IsNullOrWhiteSpace(url))
        {
            var opens = commandId is OpenLinkInNewTab or OpenLinkInNewWindow;
            // The open commands are checked against the link's source again here; a refused one
            // still returns true, so the command counts as handled and nothing opens.
            if (opens && !UrlHelper.IsOpenableFrom(url, LinkSource(parameters)))
                return true;

            switch (commandId)
            {
                case OpenLinkInNewTab:
                    source.Host?.Post(() => source.Host?.OpenInNewTab(url, foreground: false, opener: source));
                    return true;
                case OpenLinkInNewWindow:
                    source.Host?.Post(() => source.Host?.OpenInNewWindow(url));
                    return true;
                case DownloadLinkAs:
                    // WantSaveAs must come before StartDownload, so that
                    // AppDownloadHandler.OnBeforeDownload finds the mark and shows the save
                    // dialog.
                    App.DownloadCenter.WantSaveAs(url);
                    browser?.GetHost()?.StartDownload(url);
                    return true;
                case CopyLinkAddress:
                    source.Host?.Post(() =>
                    {
                        // The clipboard is set on the host's thread, and a failure to open it
                        // (ExternalException) is dropped without a message.
                        try { WinForms.Clipboard.SetText(url); }
                        catch (ExternalException) { }
                    });
                    return true;
            }
        }

        // With no link, or a command not added here, the base handler decides.
        return base.OnContextMenuCommand(chromiumWebBrowser, browser, frame, parameters, commandId, eventFlags);
    }

    private static string? LinkSource(IContextMenuParams? parameters)
    {
        // A link inside a frame is judged by the frame's address, and the page address is used
        // only when the frame has none.
        return !string.IsNullOrEmpty(parameters?.FrameUrl) ? parameters!.FrameUrl : parameters?.PageUrl;
    }
}
