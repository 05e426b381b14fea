/*
 * Holds the user's browser settings and their defaults, stored inside the vault. Vault's settings
 * migration clamps MaxHistory with ClampHistory on every load.
 */
namespace eldeDor.Storage;

/// <summary>The user's settings, as kept under "Settings" in the vault.</summary>
internal sealed class AppSettings
{
	/// <summary>
	/// Vault's migration also puts this in place of a blank or "about:blank" homepage in a vault
	/// below settings version 1.
	/// </summary>
	internal const string DefaultHomepage = "eldedor://about/";
	internal const string DefaultNewTabPage = "about:blank";
	internal const int MinHistory = 0;
	/// <summary>
	/// ClampHistory keeps MaxHistory within 0 to 100000, so a stored 250000 loads as 100000.
	/// </summary>
	internal const int MaxHistoryLimit = 100000;

	public string Language { get; set; } = "English";
	public string SearchTemplate { get; set; } = "https://duckduckgo.com/?q={q}";
	public string Homepage { get; set; } = DefaultHomepage;
	public string NewTabPage { get; set; } = DefaultNewTabPage;
	public bool RestoreSession { get; set; } = true;
	/// <summary>
	/// Off by default, and forced off on load for vaults below settings version 2.
	/// </summary>
	public bool LocationEnabled { get; set; }
	public string TextColor { get; set; } = "cyan";
	public string HighlightColor { get; set; } = "magenta";
	public string PassiveColor { get; set; } = "grey";
	public string FieldColor { get; set; } = "charcoal";
	public string BorderColor { get; set; } = "gunmetal";
	public int MaxHistory { get; set; } = 5000;
	public bool ArchiveOldVersions { get; set; }
	public bool AllowInvalidCertificates { get; set; }
	public bool AskWhereToSaveDownloads { get; set; }
	public bool ShowBookmarksBar { get; set; }

	/// <summary>Keeps a history size within the range the settings allow.</summary>
	internal static int ClampHistory(int value) => Math.Clamp(value, MinHistory, MaxHistoryLimit);
}
