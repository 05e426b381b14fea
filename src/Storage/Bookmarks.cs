namespace eldeDor.Storage;

/// <summary>
/// One bookmark in the tree. A folder and a bookmark are the same record —
/// a folder is simply one with no address — so the tree is a single
/// structure.
/// </summary>
internal sealed class BookmarkNode
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// An empty address is what makes a node a folder, so a bookmark saved without an address turns
    /// into one.
    /// </summary>
    public string Url { get; set; } = "";
    public DateTime AddedUtc { get; set; }
    public List<BookmarkNode> Children { get; set; } = new();

    /// <summary>
    /// Derived from Url, so it is not saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool IsFolder => Url.Length == 0;
}

/// <summary>What is saved: the tree and the folder picked last time.</summary>
internal sealed class BookmarkData
{
    /// <summary>
    /// A fresh save always starts with a root folder.
    /// </summary>
    public BookmarkNode Root { get; set; } = new() { Id = BookmarkStore.RootId, Title = "Bookmarks" };
    /// <summary>
    /// Null when no folder has been picked yet.
    /// </summary>
    public string? LastFolderId { get; set; }
}
