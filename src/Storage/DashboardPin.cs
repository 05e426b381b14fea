namespace eldeDor.Storage;

/// <summary>A site the user pinned to the dashboard.</summary>
internal sealed class DashboardPin
{
	/// <summary>
	/// The key that Vault matches case-insensitively. Pinning the same site again replaces Url and
	/// Title.
	/// </summary>
	public string Site { get; set; } = "";
	public string Url { get; set; } = "";
	public string? Title { get; set; }
}
