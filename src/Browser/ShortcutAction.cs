namespace eldeDor.Browser;

/// <summary>
/// Lists the shortcut actions that ITabHost.RunShortcut is given to carry out.
/// </summary>
internal enum ShortcutAction
{
    None,
    NewTab,
    CloseTab,
    ReopenClosedTab,
    NextTab,
    PrevTab,
    NewWindow,
    NewPrivateWindow,
    FocusAddressBar,
    Find,
    FindNext,
    FindPrev,
    Reload,
    HardReload,
    Stop,
    Back,
    Forward,
    ZoomIn,
    ZoomOut,
    ZoomReset,
    DevTools,
    Home,
    History,
    Downloads,
    Settings,
    AddBookmark,
    Bookmarks,
    ToggleBookmarksBar,
    FullScreen,
    Borderless,
    /// <summary>
    /// SelectTab1 to SelectTab8 are eight numbered members, with SelectLastTab after them.
    /// </summary>
    SelectTab1,
    SelectTab2,
    SelectTab3,
    SelectTab4,
    SelectTab5,
    SelectTab6,
    SelectTab7,
    SelectTab8,
    SelectLastTab,
}
