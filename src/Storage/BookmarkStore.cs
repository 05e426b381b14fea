using System.Linq;

namespace eldeDor.Storage;

/// <summary>Persistent bookmarks in a small tree, saved through <c>ProtectedJsonFile</c>.</summary>
internal static partial class BookmarkStore {
    /// <summary>Stable identifier of the one root folder. The root is the only node whose identifier is known before a record is read back from disk.</summary>
    internal const string RootId = "root";
    /// <summary>
    /// Edits inside this window are batched into one write, because each change restarts the
    /// countdown.
    /// </summary>
    const int FlushDelayMs = 750;
    /// <summary>Caps on the size and depth of the tree. Neither can be reached through the UI; a hand-edited or damaged file just gets cut down to something usable.</summary>
    const int MaxNodes = 2000;
    /// <summary>
    /// Depth counts folder levels below the root, which sits at depth 0. Insert refuses a parent
    /// whose children would reach this depth, so the deepest level that can be created is MaxDepth
    /// - 1.
    /// </summary>
    const int MaxDepth = 8;
    internal const int MaxTitleLength = 200;
    static readonly object Gate = new object();
    /// <summary>
    /// Loaded once when the class is first touched. Every read and write of this object goes
    /// through Gate, except Repair, which runs inside the static constructor.
    /// </summary>
    static readonly BookmarkData Data = ProtectedJsonFile.Load<BookmarkData>(App.AppInfo.BookmarksPath);
    static readonly System.Threading.Timer FlushTimer;
    static bool _dirty;

    /// <summary>Fires after every committed change, on whichever thread made it. Views should marshal before touching UI.</summary>
    internal static event System.Action Changed;

    /// <summary>
    /// Repair has to run before the timer exists. Any MarkDirty it triggers then finds FlushTimer
    /// null and schedules nothing, and it only sets _dirty for the next real change to carry.
    /// </summary>
    static BookmarkStore() {
        Repair();
        FlushTimer = new System.Threading.Timer(_ => Flush(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>Restores the invariants the rest of the class leans on: a root with the fixed identifier, a title on it, and a distinct non-empty identifier on every node. Runs once, before the timer exists, so it is not racing a flush.</summary>
    static void Repair() {
        if (Data.Root == null) Data.Root = new BookmarkNode();
        Data.Root.Id = RootId;
        Data.Root.Url = "";
        if (string.IsNullOrWhiteSpace(Data.Root.Title)) Data.Root.Title = "Bookmarks";
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { RootId };
        void Walk(BookmarkNode node, int depth) {
            if (node.Children == null) node.Children = new System.Collections.Generic.List<BookmarkNode>();
            // A node at MaxDepth or deeper, or a bookmark carrying children, loses its subtree.
            // Those children are cleared, not moved up, so a damaged file loses that content.
            if (node.IsFolder && depth < MaxDepth) {
                foreach (var child in node.Children) {
                    // Identifiers are compared ordinally. A blank or repeated one gets a fresh
                    // GUID, so every later Locate-by-id lookup stays unambiguous.
                    if (string.IsNullOrWhiteSpace(child.Id) || !seen.Add(child.Id)) {
                        child.Id = NewId();
                        seen.Add(child.Id);
                        _dirty = true;
                    }
                    // Titles are trimmed and capped on load too, not only on entry. A folder falls
                    // back to the localized "Folder" and a bookmark falls back to its URL.
                    child.Title = Clean(child.Title, child.IsFolder ? App.Locale.T("Folder") : child.Url);
                    Walk(child, depth + 1);
                }
            } else if (node.Children.Count > 0) {
                node.Children.Clear();
                _dirty = true;
            }
        }
        Walk(Data.Root, 0);
    }

    /// <summary>The whole tree, cloned so the caller can sort and reorder freely without this store seeing any of it until the caller calls back in by identifier.</summary>
    internal static BookmarkNode Tree() {
        // Shown runs on the copy only. The stored root keeps the title it was saved with, and
        // every view gets it in the current language.
        lock (Gate) return Shown(Copy(Data.Root));
    }

    internal static System.Collections.Generic.List<BookmarkNode> BarItems() {
        // Returns only the root's direct children, each deep-copied, so the bar never holds live
        // nodes.
        lock (Gate) return Data.Root.Children.Select(Copy).ToList();
    }

    /// <summary>A clone of the node with this identifier together with its descendants, or null when it does not exist.</summary>
    internal static BookmarkNode Node(string id) {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Gate) {
            var n = Locate(Data.Root, id);
            return n == null ? null : Shown(Copy(n));
        }
    }

    /// <summary>A clone of the bookmark holding this address, or null when none does.</summary>
    internal static BookmarkNode FindByUrl(string url) {
        if (string.IsNullOrWhiteSpace(url)) return null;
        lock (Gate) {
            var n = LocateUrl(Data.Root, url.Trim());
            return n == null ? null : Copy(n);
        }
    }

    /// <summary>The folder a bookmark sits in. The root is the fallback rather than null.</summary>
    internal static string ParentIdOf(string id) {
        if (string.IsNullOrWhiteSpace(id)) return RootId;
        // A top-level bookmark also reports the root here, so a root answer does not prove the
        // identifier exists.
        lock (Gate) return ParentOf(Data.Root, id)?.Id ?? RootId;
    }

    /// <summary>Every folder with its title and its depth below the root.</summary>
    internal static System.Collections.Generic.List<(string Id, string Path, int Depth)> Folders() {
        var result = new System.Collections.Generic.List<(string, string, int)>();
        void Collect(BookmarkNode folder, int depth) {
            result.Add((folder.Id, IsRoot(folder) ? RootTitle : folder.Title, depth));
            foreach (var child in folder.Children)
                if (child.IsFolder) Collect(child, depth + 1);
        }
        lock (Gate) Collect(Data.Root, 0);
        return result;
    }

    /// <summary>Every node below the root, folders included.</summary>
    internal static int Count { get { lock (Gate) return Total(Data.Root) - 1; } }

    /// <summary>Bookmarks only, excluding folders.</summary>
    internal static int BookmarkCount { get { lock (Gate) return Leaves(Data.Root); } }

    /// <summary>
    /// Two nested locks are not taken here. Count locks on its own, so the answer can go stale
    /// between this call and any later one.
    /// </summary>
    internal static bool IsEmpty { get { return Count == 0; } }

    /// <summary>The folder last used for a save. <see cref="RootId"/> when that has never happened or the folder has since been removed.</summary>
    internal static string LastFolderId {
        get {
            lock (Gate) {
                var id = Data.LastFolderId;
                if (string.IsNullOrWhiteSpace(id))
                    return RootId;
                var node = Locate(Data.Root, id);
                return node != null && node.IsFolder ? node.Id : RootId;
            }
        }
    }

    /// <summary>Adds a bookmark to a folder. Returns the new identifier, or null when the URL is blank, the store is at its cap or the folder is already at the deepest level. A missing folder becomes the root rather than failing.</summary>
    internal static string Add(string title, string url, string parentId) {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var u = url.Trim();
        return Insert(new BookmarkNode {
            Id = NewId(), Title = Clean(title, u), Url = u, AddedUtc = System.DateTime.UtcNow,
        }, parentId, remember: true);
    }

    /// <summary>Adds an empty folder and returns its identifier, or null under the same caps as <c>Add</c>.</summary>
    internal static string AddFolder(string name, string parentId) {
        return Insert(new BookmarkNode {
            Id = NewId(), Title = Clean(name, App.Locale.T("Folder")), AddedUtc = System.DateTime.UtcNow,
        }, parentId, remember: false);
    }

    static string Insert(BookmarkNode node, string parentId, bool remember) {
        lock (Gate) {
            // Total counts the root as well, so at most MaxNodes - 1 user nodes fit. For example,
            // 1999 user nodes plus the root makes 2000 and refuses the next add.
            if (Total(Data.Root) >= MaxNodes) return null;
            var parent = Folder(parentId);
            if (parent == null) return null;
            // For example, with MaxDepth 8, a parent at depth 6 accepts a child at depth 7, but a
            // parent at depth 7 is refused.
            if (DepthOf(parent) + 1 >= MaxDepth) return null;
            parent.Children.Add(node);
            if (remember) Data.LastFolderId = parent.Id;
            MarkDirty();
        }
        // Raise runs after the lock is released, so handlers can call back into the store without
        // deadlocking or running under Gate.
        Raise();
        return node.Id;
    }

    /// <summary>Renames a node. A blank name on a bookmark falls back to its URL rather than being stored empty.</summary>
    internal static bool Rename(string id, string title) {
        lock (Gate) {
            var n = Locate(Data.Root, id);
            if (n == null) return false;
            var clean = Clean(title, n.IsFolder ? App.Locale.T("Folder") : n.Url);
            // Comparison is made on the cleaned title, so renaming to the same text, or to blanks
            // that fall back to the current title, reports no change and raises nothing.
            if (string.Equals(n.Title, clean, System.StringComparison.Ordinal)) return false;
            n.Title = clean;
            MarkDirty();
        }
        Raise();
        return true;
    }

    /// <summary>Replaces a bookmark's address and keeps its title. Folders are refused because they have no address.</summary>
    internal static bool SetUrl(string id, string url) {
        if (string.IsNullOrWhiteSpace(url)) return false;
        lock (Gate) {
            var n = Locate(Data.Root, id);
            if (n == null || n.IsFolder) return false;
            var u = url.Trim();
            if (string.Equals(n.Url, u, System.StringComparison.Ordinal)) return false;
            n.Url = u;
            MarkDirty();
        }
        Raise();
        return true;
    }

    /// <summary>Moves a node into another folder. Moving a folder into itself or into one of its own descendants is refused, because the tree would detach.</summary>
    internal static bool Move(string id, string newParentId) {
        lock (Gate) {
            // The root has no parent and must never be detached.
            if (string.Equals(id, RootId, System.StringComparison.Ordinal)) return false;
            var node = Locate(Data.Root, id);
            var dest = Folder(newParentId);
            if (node == null || dest == null) return false;
            if (ReferenceEquals(node, dest)) return false;
            // Searches inside the moving folder. If the destination is found there, the folder
            // would become its own ancestor and drop out of the tree.
            if (node.IsFolder && Locate(node, dest.Id) != null) return false;
            var parent = ParentOf(Data.Root, node.Id);
            if (parent == null) return false;
            // Moving into the current folder is refused so the node does not jump to the end of
            // its list with no real change.
            if (ReferenceEquals(parent, dest)) return false;
            // A folder carrying subfolders must not land where its own subtree would reach MaxDepth, which Insert refuses too.
            if (DepthOf(dest) + 1 + HeightOf(node) >= MaxDepth) return false;
            parent.Children.Remove(node);
            dest.Children.Add(node);
            MarkDirty();
        }
        Raise();
        return true;
    }

    /// <summary>Moves a node by <paramref name="delta"/> places within its own folder.</summary>
    internal static bool Reorder(string id, int delta) {
        if (delta == 0) return false;
        lock (Gate) {
            if (string.Equals(id, RootId, System.StringComparison.Ordinal)) return false;
            var node = Locate(Data.Root, id);
            if (node == null) return false;
            var parent = ParentOf(Data.Root, node.Id);
            if (parent == null) return false;
            var at = parent.Children.IndexOf(node);
            var to = at + delta;
            // Out-of-range targets are refused rather than clamped, so pressing an arrow at either
            // end of the list does nothing.
            if (to < 0 || to >= parent.Children.Count) return false;
            parent.Children.RemoveAt(at);
            parent.Children.Insert(to, node);
            MarkDirty();
        }
        Raise();
        return true;
    }

    /// <summary>The position of a node inside its own folder, for graying out arrows at either end of the list.</summary>
    internal static (int Index, int Count) PositionOf(string id) {
        lock (Gate) {
            var node = Locate(Data.Root, id);
            if (node == null) return (-1, 0);
            var parent = ParentOf(Data.Root, node.Id);
            return parent == null ? (-1, 0) : (parent.Children.IndexOf(node), parent.Children.Count);
        }
    }

    /// <summary>Deletes a node and everything beneath it. Returns false for the root or an unknown identifier. The last-used folder is forgotten when it pointed into the removed subtree.</summary>
    internal static bool Remove(string id) {
        lock (Gate) {
            if (string.Equals(id, RootId, System.StringComparison.Ordinal)) return false;
            var node = Locate(Data.Root, id);
            var parent = node == null ? null : ParentOf(Data.Root, node.Id);
            if (parent == null) return false;
            parent.Children.Remove(node);
            var last = Data.LastFolderId;
            // The check runs after the removal. A last-used folder still found elsewhere is kept,
            // and one inside the deleted subtree is cleared.
            if (last != null && Locate(Data.Root, last) == null) Data.LastFolderId = null;
            MarkDirty();
        }
        Raise();
        return true;
    }

    /// <summary>How much content hangs off a node, for the deletion prompt. Zero means nothing and the caller skips asking.</summary>
    internal static int Weight(string id) {
        lock (Gate) {
            var n = Locate(Data.Root, id);
            // Counts the node's descendants, folders and bookmarks alike, but not the node itself.
            // An empty folder or a single bookmark gives 0.
            return n == null ? 0 : Total(n) - 1;
        }
    }

    /// <summary>Whether the row below the toolbar is wanted at all, independent of whether it has anything to show. Kept in settings rather than here.</summary>
    internal static bool BarVisible { get { return Vault.Current.Settings.ShowBookmarksBar; } }

    internal static void SetBarVisible(bool visible) {
        // Skips the settings write and the event when the value is already set.
        if (BarVisible == visible) return;
        Vault.Current.Update(d => d.Settings.ShowBookmarksBar = visible);
        Raise();
    }

    /// <summary>Only the very first bookmark unfolds the bar; after that the choice stands.</summary>
    internal static void RevealBarOnFirstBookmark() {
        // Exactly one bookmark means this call follows the very first save, provided the caller
        // invokes it right after Add. At every other count the user's choice is left alone.
        if (BookmarkCount != 1) return;
        SetBarVisible(true);
    }

    /// <summary>Writes pending changes immediately rather than waiting for the timer.</summary>
    internal static void FlushNow() { Flush(); }

    static string NewId() { return System.Guid.NewGuid().ToString("N"); }

    static string Clean(string title, string fallback) {
        var t = (title ?? "").Trim();
        if (t.Length == 0) t = (fallback ?? "").Trim();
        if (t.Length == 0) t = App.Locale.T("Untitled");
        // The cut counts UTF-16 units, so a surrogate pair sitting on the 200th position can be
        // split.
        return t.Length <= MaxTitleLength ? t : t.Substring(0, MaxTitleLength);
    }

    /// <summary>The folder with this identifier, falling back to the root for a null, unknown or bookmark-typed one so a stale reference still has somewhere to land.</summary>
    static BookmarkNode Folder(string id) {
        if (string.IsNullOrWhiteSpace(id)) return Data.Root;
        var n = Locate(Data.Root, id);
        return n != null && n.IsFolder ? n : Data.Root;
    }

    static BookmarkNode Locate(BookmarkNode from, string id) {
        if (string.IsNullOrWhiteSpace(id)) return null;
        if (string.Equals(from.Id, id, System.StringComparison.Ordinal)) return from;
        foreach (var child in from.Children) {
            var hit = Locate(child, id);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>The bookmark holding this address, compared case-insensitively.</summary>
    static BookmarkNode LocateUrl(BookmarkNode from, string url) {
        foreach (var child in from.Children) {
            // Nodes are not filtered by type before the recursive call. Folders are searched into
            // and only bookmarks can match, and the first match in depth-first order wins.
            if (!child.IsFolder && string.Equals(child.Url, url, System.StringComparison.OrdinalIgnoreCase)) return child;
            var hit = LocateUrl(child, url);
            if (hit != null) return hit;
        }
        return null;
    }

    static BookmarkNode ParentOf(BookmarkNode from, string id) {
        foreach (var child in from.Children) {
            if (string.Equals(child.Id, id, System.StringComparison.Ordinal)) return from;
            var hit = ParentOf(child, id);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>The folder's depth below the root, found by walking upward.</summary>
    static int DepthOf(BookmarkNode folder) {
        var depth = 0;
        var at = folder;
        // Each step rescans the tree from the root, so the cost grows with depth times tree size.
        // That is acceptable under MaxNodes and MaxDepth.
        while (!string.Equals(at.Id, RootId, System.StringComparison.Ordinal)) {
            var parent = ParentOf(Data.Root, at.Id);
            if (parent == null) break;
            at = parent;
            depth++;
        }
        return depth;
    }

    static int HeightOf(BookmarkNode node) {
        var height = 0;
        // A node without children has height 0. A folder holding only bookmarks has height 1.
        foreach (var child in node.Children) height = System.Math.Max(height, HeightOf(child) + 1);
        return height;
    }

    /// <summary>Bookmarks only, not folders.</summary>
    static int Leaves(BookmarkNode node) {
        var count = 0;
        foreach (var child in node.Children) count += child.IsFolder ? Leaves(child) : 1;
        return count;
    }

    static int Total(BookmarkNode node) {
        var count = 1;
        foreach (var child in node.Children) count += Total(child);
        return count;
    }

    /// <summary>The localized title shown for the root wherever it is displayed.</summary>
    static string RootTitle { get { return App.Locale.T("Bookmarks"); } }
    static bool IsRoot(BookmarkNode node) { return string.Equals(node.Id, RootId, System.StringComparison.Ordinal); }
    static BookmarkNode Shown(BookmarkNode copy) { if (IsRoot(copy)) copy.Title = RootTitle; return copy; }
    static BookmarkNode Copy(BookmarkNode node) {
        return new BookmarkNode {
            Id = node.Id, Title = node.Title, Url = node.Url, AddedUtc = node.AddedUtc,
            Children = node.Children.Select(Copy).ToList(),
        };
    }

    static void MarkDirty() {
        _dirty = true;
        // Restarts a one-shot countdown, so a steady stream of edits keeps postponing the write
        // until changes pause for FlushDelayMs.
        FlushTimer?.Change(FlushDelayMs, System.Threading.Timeout.Infinite);
    }

    static void Raise() {
        // A throwing subscriber is swallowed, so a faulty view cannot undo the report of an edit
        // that has already been committed.
        try { Changed?.Invoke(); } catch (System.Exception) { }
    }
}
