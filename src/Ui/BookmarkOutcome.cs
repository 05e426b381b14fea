namespace eldeDor.Ui;

/// <summary>
/// Lists the three ways the bookmark dialog can end.
/// </summary>
internal enum BookmarkOutcome { Cancelled, Saved, Removed }
