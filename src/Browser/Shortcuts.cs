using CefSharp;

namespace eldeDor.Browser;

// Application commands that work from inside the page too.
//
// Once the page has focus, keystrokes reach the CEF window instead of the
// form, so the same mapping is applied both to WinForms key data and to raw
// CEF key events.
internal static class Shortcuts
{
    // Commands the browser keeps for itself rather than letting the page
    // have the key. Outside fullscreen these are the tab and window
    // commands; in fullscreen only Esc and F11 stay with the browser.
    internal static bool IsReserved(ShortcutAction action, bool fullScreen)
    {
        // In fullscreen, Esc maps to Stop; the browser keeps it so that a page cannot trap the
        // user.
        return fullScreen
            ? action is ShortcutAction.Stop or ShortcutAction.FullScreen or ShortcutAction.Borderless
            : action is ShortcutAction.NewTab or ShortcutAction.CloseTab or ShortcutAction.ReopenClosedTab
                or ShortcutAction.NewWindow or ShortcutAction.NewPrivateWindow
                or ShortcutAction.NextTab or ShortcutAction.PrevTab;
    }

    // From a native WinForms keydown (tab strip, icon bar, toolbar all
    // route here once focus has left the page).
    internal static ShortcutAction FromKeys(Keys keyData)
    {
        bool ctrl = (keyData & Keys.Control) == Keys.Control;
        bool shift = (keyData & Keys.Shift) == Keys.Shift;
        bool alt = (keyData & Keys.Alt) == Keys.Alt;
        // Masking with KeyCode strips the modifier bits, so the switch in Resolve sees only the
        // bare key.
        return Resolve(keyData & Keys.KeyCode, ctrl, shift, alt);
    }

    // From a raw CEF key event.
    internal static ShortcutAction FromCef(int windowsKeyCode, CefEventFlags modifiers)
    {
        bool ctrl = (modifiers & CefEventFlags.ControlDown) != 0;
        bool shift = (modifiers & CefEventFlags.ShiftDown) != 0;
        bool alt = (modifiers & CefEventFlags.AltDown) != 0;
        // The Windows virtual-key code from CEF uses the same values as Keys, which is why the
        // cast is direct.
        return Resolve((Keys)windowsKeyCode, ctrl, shift, alt);
    }

    // Chrome-style keyboard layout: page commands use Ctrl, Alt is
    // reserved for plain navigation (back/forward/home).
    private static ShortcutAction Resolve(Keys key, bool ctrl, bool shift, bool alt)
    {
        // Ctrl+Alt falls through to the Ctrl tables; AltGr on many keyboards arrives as that
        // combination.
        if (alt && !ctrl)
        {
            return key switch
            {
                Keys.Left => ShortcutAction.Back,
                Keys.Right => ShortcutAction.Forward,
                Keys.Home => ShortcutAction.Home,
                _ => ShortcutAction.None,
            };
        }

        // Shift alone counts as "no Ctrl", so Shift+F3, Shift+F5 and Shift+F11 are handled here.
        if (!ctrl)
        {
            return key switch
            {
                Keys.Escape => ShortcutAction.Stop,
                Keys.F3 => shift ? ShortcutAction.FindPrev : ShortcutAction.FindNext,
                Keys.F5 => shift ? ShortcutAction.HardReload : ShortcutAction.Reload,
                Keys.F11 => shift ? ShortcutAction.Borderless : ShortcutAction.FullScreen,
                Keys.F12 => ShortcutAction.DevTools,
                Keys.BrowserBack => ShortcutAction.Back,
                Keys.BrowserForward => ShortcutAction.Forward,
                Keys.BrowserRefresh => ShortcutAction.Reload,
                Keys.BrowserHome => ShortcutAction.Home,
                _ => ShortcutAction.None,
            };
        }

        // Ctrl+Shift+plus is also zoom in, because on many layouts "+" needs Shift.
        if (shift)
        {
            return key switch
            {
                Keys.T => ShortcutAction.ReopenClosedTab,
                Keys.N => ShortcutAction.NewPrivateWindow,
                Keys.I => ShortcutAction.DevTools,
                Keys.R => ShortcutAction.HardReload,
                Keys.Tab => ShortcutAction.PrevTab,
                Keys.H => ShortcutAction.History,
                Keys.O => ShortcutAction.Bookmarks,
                Keys.B => ShortcutAction.ToggleBookmarksBar,
                Keys.Oemplus or Keys.Add => ShortcutAction.ZoomIn,
                _ => ShortcutAction.None,
            };
        }

        return key switch
        {
            Keys.T => ShortcutAction.NewTab,
            Keys.W => ShortcutAction.CloseTab,
            Keys.N => ShortcutAction.NewWindow,
            Keys.L => ShortcutAction.FocusAddressBar,
            Keys.E => ShortcutAction.FocusAddressBar,
            Keys.F => ShortcutAction.Find,
            Keys.G => ShortcutAction.FindNext,
            Keys.R => ShortcutAction.Reload,
            Keys.H => ShortcutAction.History,
            Keys.J => ShortcutAction.Downloads,
            Keys.D => ShortcutAction.AddBookmark,
            Keys.Oemcomma => ShortcutAction.Settings,
            Keys.Tab => ShortcutAction.NextTab,
            Keys.PageDown => ShortcutAction.NextTab,
            Keys.PageUp => ShortcutAction.PrevTab,
            Keys.Oemplus or Keys.Add => ShortcutAction.ZoomIn,
            Keys.OemMinus or Keys.Subtract => ShortcutAction.ZoomOut,
            Keys.D0 or Keys.NumPad0 => ShortcutAction.ZoomReset,
            Keys.D1 or Keys.NumPad1 => ShortcutAction.SelectTab1,
            Keys.D2 or Keys.NumPad2 => ShortcutAction.SelectTab2,
            Keys.D3 or Keys.NumPad3 => ShortcutAction.SelectTab3,
            Keys.D4 or Keys.NumPad4 => ShortcutAction.SelectTab4,
            Keys.D5 or Keys.NumPad5 => ShortcutAction.SelectTab5,
            Keys.D6 or Keys.NumPad6 => ShortcutAction.SelectTab6,
            Keys.D7 or Keys.NumPad7 => ShortcutAction.SelectTab7,
            Keys.D8 or Keys.NumPad8 => ShortcutAction.SelectTab8,
            Keys.D9 or Keys.NumPad9 => ShortcutAction.SelectLastTab,
            _ => ShortcutAction.None,
        };
    }
}
