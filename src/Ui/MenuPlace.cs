namespace eldeDor.Ui;

/// <summary>
/// Names the two places a menu can be shown from.
/// </summary>
internal enum MenuPlace { Window, Tray }
