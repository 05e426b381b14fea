/*
 * Declares what a tab asks of the window that holds it. This covers running actions on the window,
 * opening pages and popups, and prompts for location, certificates, app links and save-as. It also
 * covers shortcuts, full screen and reporting tab changes.
 */
using CefSharp.WinForms.Host;
using eldeDor.Browser;

namespace eldeDor.Ui;

/// <summary>What a tab needs from the window that holds it.</summary>
internal interface ITabHost
{
    bool Post(Action action);
    void Send(Action action);
    void OpenInNewTab(string url, bool foreground, BrowserTab? opener = null);
    void OpenInNewWindow(string url);
    void AdoptPopup(ChromiumHostControl popup, string url, BrowserTab opener);
    void ClosePopup(ChromiumHostControl popup);
    /// <summary>
    /// The choice comes back through the callback. CancelLocation takes the same tab and prompt id.
    /// </summary>
    void AskLocation(BrowserTab tab, ulong promptId, string origin, Action<LocationChoice> answer);
    void CancelLocation(BrowserTab tab, ulong promptId);
    void AskCertificate(BrowserTab tab, string url);
    void AskAppLink(BrowserTab tab, string url, string asker);
    bool AskSaveAs(string suggestedPath, Action<string> answer);
    void RunShortcut(ShortcutAction action);
    bool IsFullScreen { get; }
    void PageFullScreen(BrowserTab tab, bool fullscreen);
    void OnTabChanged(BrowserTab tab);
}
