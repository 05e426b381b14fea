/*
 * Holds one visited page's address, optional title, last visit time and visit count, and the list
 * the history file saves.
 */
namespace eldeDor.Storage;

internal sealed class HistoryEntry {
    public string Url { get; set; } = "";
    public string? Title { get; set; }
    public System.DateTime LastVisitUtc { get; set; }
    /// <summary>
    /// Starts at 1 when a page is first recorded and grows by one with each revisit.
    /// </summary>
    public int VisitCount { get; set; }
}

/// <summary>An address-bar suggestion.</summary>
internal readonly record struct Suggestion(string Url, string Title);

internal sealed class HistoryData {
    public System.Collections.Generic.List<HistoryEntry> Entries { get; set; } = new();
}
