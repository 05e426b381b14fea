namespace eldeDor.InternalPages;

/// <summary>Tells the program's own eldedor:// pages apart, and turns a typed page name into its address.</summary>
internal static class InternalPageRouter
{
    private const string Scheme = "eldedor://";

    private static readonly string[] Pages = ["dashboard", "about", "settings", "history", "downloads", "bookmarks", "config"];

    internal static bool IsInternal(string? url) =>
        url is not null && url.TrimStart().StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>"settings", "eldedor://settings" or "Settings/" give eldedor://settings/; anything else gives null.</summary>
    internal static string? Resolve(string typed)
    {
        var name = (typed ?? "").Trim();
        if (name.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) name = name.Substring(Scheme.Length);
        if (name.EndsWith("/")) name = name.Substring(0, name.Length - 1);
        var page = Pages.FirstOrDefault(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
        return page is null ? null : Scheme + page + "/";
    }
}
