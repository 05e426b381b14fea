namespace eldeDor.Ui;

/// <summary>
/// Lists the five states the location indicator can show.
/// </summary>
internal enum LocationIndicator { Hidden, Remembered, InUse, Available, Unavailable }
