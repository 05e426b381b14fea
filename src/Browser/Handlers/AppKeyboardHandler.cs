using CefSharp;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// Shortcuts from inside the page. Keys that belong to the program are taken and run. The rest
// are passed on so the page keeps them. The tab that runs a shortcut is the one the browser
// belongs to.
internal sealed class AppKeyboardHandler : IKeyboardHandler
{
    private readonly BrowserTab _tab;

    internal AppKeyboardHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    // Before the page sees the key. A shortcut is marked as one. It is taken here only when it is
    // reserved; any other shortcut goes to the page first.
    public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
    {
        // Only presses are handled; key-up and character events go to the page.
        if (type is not (KeyType.RawKeyDown or KeyType.KeyDown))
            return false;

        var action = Shortcuts.FromCef(windowsKeyCode, modifiers);
        if (action == ShortcutAction.None)
            return false;

        var tab = BrowserTab.Resolve(browser, _tab);
        // Set for every recognised shortcut, even one left to the page, so CEF still treats it as
        // a shortcut.
        isKeyboardShortcut = true;
        // Which shortcuts are reserved can depend on full screen.
        if (!Shortcuts.IsReserved(action, tab.Host?.IsFullScreen == true))
            return false;

        // Running only on the raw press keeps a shortcut from running twice when both press events
        // arrive.
        if (type == KeyType.RawKeyDown)
            tab.Host?.Post(() => tab.Host?.RunShortcut(action));
        return true;
    }

    // After the page has had the key: a shortcut it did not use is run.
    public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
    {
        if (type != KeyType.RawKeyDown)
            return false;

        var action = Shortcuts.FromCef(windowsKeyCode, modifiers);
        if (action == ShortcutAction.None)
            return false;

        var tab = BrowserTab.Resolve(browser, _tab);
        // Reached only for shortcuts that were not reserved, so a reserved one never runs here as
        // well.
        tab.Host?.Post(() => tab.Host?.RunShortcut(action));
        return true;
    }
}
