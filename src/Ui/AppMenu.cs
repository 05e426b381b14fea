/*
 * Builds the dark context menu shared by the app. It holds global commands, window commands, an
 * update check, and an Exit row that appears only in the tray variant. Each item's label function
 * is kept in its Tag, so the Opening handler re-reads every label before each showing. target is
 * called when an item is clicked, not when the menu is built, so a long-lived menu always acts on
 * whichever window is current then. Window commands do nothing when target yields null.
 */
using System.Drawing;

namespace eldeDor.Ui
{
    internal static class AppMenu
    {
        /// <summary>
        /// anchor is passed straight to DarkMenu.Create; place only decides whether the separator
        /// and Exit row are appended.
        /// </summary>
        internal static ContextMenuStrip Build(MenuPlace place, Func<MainWindow?> target, Func<Rectangle>? anchor = null)
        {
            ContextMenuStrip menu = DarkMenu.Create(anchor);
            menu.Items.Add(Keyed(Row(() => App.Locale.T("New Window"), () =>
                App.BrowserAppContext.Current?.OpenWindow()), KeyText.NewWindow));
            menu.Items.Add(Keyed(Row(() => App.Locale.T("New Private Window"), () =>
                App.BrowserAppContext.Current?.OpenWindow(null, true)), KeyText.NewPrivateWindow));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(On(target, () => App.Locale.T("Dashboard"), w => w.OpenDashboard()));
            menu.Items.Add(On(target, () => App.Locale.T("About v{version}", ("version", App.AppInfo.Version)), w => w.OpenAbout()));
            menu.Items.Add(Keyed(On(target, () => App.Locale.T("Settings"), w => w.OpenSettings()), KeyText.Settings));
            menu.Items.Add(Keyed(On(target, () => App.Locale.T("History"), w => w.OpenHistory()), KeyText.History));
            menu.Items.Add(Keyed(On(target, () => App.Locale.T("Downloads"), w => w.OpenDownloads()), KeyText.Downloads));
            menu.Items.Add(Keyed(On(target, () => App.Locale.T("Bookmarks"), w => w.OpenBookmarks()), KeyText.Bookmarks));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(On(target, () => App.Locale.T("Passwords"), w => w.ShowPasswords()));
            menu.Items.Add(Keyed(On(target, () => App.Locale.T("Developer Tools"), w => w.ShowDevTools()), KeyText.DevTools));
            menu.Items.Add(new ToolStripSeparator());
            // This item has no Tag, so the Opening loop skips it; its label and enabled state are
            // refreshed separately from UpdatePrompt, and Run receives target() even when that is
            // null.
            ToolStripMenuItem check = new(App.UpdatePrompt.MenuLabel, null, (_, _) => App.UpdatePrompt.Run(target()));
            menu.Items.Add(check);
            if (place == MenuPlace.Tray)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(Row(() => App.Locale.T("Exit"), () => App.BrowserAppContext.Current?.ExitAll()));
            }

            menu.Opening += (_, _) =>
            {
                // Items built by Row and On carry a Func<string> Tag; separators and the update
                // item do not match and keep their text.
                foreach (ToolStripItem item in menu.Items)
                    if (item.Tag is Func<string> get) item.Text = get();

                check.Text = App.UpdatePrompt.MenuLabel;
                check.Enabled = App.UpdatePrompt.MenuEnabled;
            };
            return menu;
        }

        /// <summary>
        /// Setting this string only shows the shortcut beside the item; it binds no key handling.
        /// </summary>
        private static ToolStripMenuItem Keyed(ToolStripMenuItem item, string keys)
        {
            item.ShortcutKeyDisplayString = keys;
            item.ShowShortcutKeys = true;
            return item;
        }

        private static ToolStripMenuItem Row(Func<string> text, Action act)
        {
            // The label is evaluated once for the initial text, and the same function is kept in
            // Tag for later refreshes.
            return new ToolStripMenuItem(text(), null, (_, _) => act()) { Tag = text };
        }

        private static ToolStripMenuItem On(Func<MainWindow?> target, Func<string> text, Action<MainWindow> act)
        {
            return new ToolStripMenuItem(text(), null, (_, _) =>
            {
                // The window is resolved on each click, so a window closed since the menu was
                // built is never acted on.
                MainWindow? w = target();
                if (w is not null) act(w);
            }) { Tag = text };
        }

        /// <summary>
        /// Display texts for the shortcut hints that Keyed puts beside menu items.
        /// </summary>
        private static class KeyText
        {
            internal const string NewWindow = "Ctrl+N";
            internal const string NewPrivateWindow = "Ctrl+Shift+N";
            internal const string Settings = "Ctrl+,";
            internal const string History = "Ctrl+H";
            internal const string Downloads = "Ctrl+J";
            internal const string Bookmarks = "Ctrl+Shift+O";
            internal const string DevTools = "Ctrl+Shift+I";
        }
    }
}
