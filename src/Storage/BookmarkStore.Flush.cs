namespace eldeDor.Storage;

internal static partial class BookmarkStore {
    /// <summary>Writes the tree if something changed: a snapshot under Gate, the write outside it, so a slow disk never blocks an edit.</summary>
    static void Flush() {
        BookmarkData snapshot;
        lock (Gate) {
            if (!_dirty) return;
            _dirty = false;
            FlushTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            snapshot = new BookmarkData { Root = Copy(Data.Root), LastFolderId = Data.LastFolderId };
        }
        // Anything thrown here would leave the timer callback and end the process; a failed write
        // stays dirty for the next attempt instead.
        try { ProtectedJsonFile.Save(App.AppInfo.BookmarksPath, snapshot); }
        catch (System.Exception ex) { lock (Gate) _dirty = true; App.Diagnostics.Step("Bookmarks not saved: " + ex.Message); }
    }
}
