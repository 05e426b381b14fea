namespace eldeDor.Storage;

/// <summary>
/// One tile of the dashboard's top row, derived from the history store.
/// </summary>
internal sealed class TopSite
{
    /// <summary>The matchable identity: host without `www.`, lowercase.</summary>
    internal string Site { get; set; } = "";
    internal string Url { get; set; } = "";
    internal string? Title { get; set; }
    internal int Visits { get; set; }
    internal DateTime LastVisitUtc { get; set; }
    internal bool Pinned { get; set; }
}

/// <summary>
/// The sites the user keeps coming back to. Derived from `HistoryStore` when asked for; only
/// the pins and the hidden sites are kept in the vault.
/// </summary>
internal static class TopSites
{
    internal const int Tiles = 12;

    /// <summary>
    /// Pinned first, in the order they were pinned, then the history-derived remainder,
    /// leaving out hidden sites and sites already shown.
    /// </summary>
    internal static List<TopSite> Current()
    {
        var derived = FromHistory();
        // ToDictionary would throw on duplicate keys; FromHistory yields one tile per site, so
        // keys are unique.
        var bySite = derived.ToDictionary(s => s.Site, StringComparer.OrdinalIgnoreCase);
        var ignored = new HashSet<string>(Vault.Current.DashboardIgnored, StringComparer.OrdinalIgnoreCase);
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<TopSite>();

        foreach (var pin in Vault.Current.DashboardPins)
        {
            // A site pinned twice shows only once, at its first position.
            if (string.IsNullOrWhiteSpace(pin.Site) || !shown.Add(pin.Site))
                continue;

            // A pin whose site no longer appears in history still shows, with zero visits.
            bySite.TryGetValue(pin.Site, out var observed);
            result.Add(new TopSite
            {
                Site = pin.Site,
                Url = !string.IsNullOrWhiteSpace(pin.Url) ? pin.Url! : (observed?.Url ?? ""),
                Title = !string.IsNullOrWhiteSpace(pin.Title) ? pin.Title : observed?.Title,
                Visits = observed?.Visits ?? 0,
                LastVisitUtc = observed?.LastVisitUtc ?? default,
                Pinned = true,
            });
        }

        foreach (var site in derived)
        {
            // Pins are not capped here, so more than twelve pins all show and no derived tiles
            // follow.
            if (result.Count >= Tiles)
                break;
            // Ignored sites are filtered only from derived tiles; a pinned ignored site still
            // shows.
            if (ignored.Contains(site.Site) || !shown.Add(site.Site))
                continue;
            result.Add(site);
        }

        return result;
    }

    /// <summary>Pin a site to the front.</summary>
    internal static void Pin(string? site)
    {
        var key = Normalise(site);
        if (key is null) return;

        // Snapshot the tile's own address and title so the pin leads where the tile pointed.
        var observed = FromHistory().FirstOrDefault(s => string.Equals(s.Site, key, StringComparison.OrdinalIgnoreCase));
        // Only a site present in history can be pinned, so the pin always has an address.
        if (observed is null) return;

        Vault.Current.PinSite(observed.Site, observed.Url, observed.Title);
        // Pins and hidden sites are written at once rather than waiting on a later save.
        Vault.Current.FlushNow();
    }

    internal static void Unpin(string? site)
    {
        var key = Normalise(site);
        if (key is null) return;

        Vault.Current.UnpinSite(key);
        Vault.Current.FlushNow();
    }

    /// <summary>
    /// Hide a site from the dashboard.
    /// </summary>
    internal static void Ignore(string? site)
    {
        var key = Normalise(site);
        if (key is null) return;

        Vault.Current.IgnoreSite(key);
        Vault.Current.FlushNow();
    }

    /// <summary>Show the hidden sites again.</summary>
    internal static void RestoreIgnored()
    {
        Vault.Current.RestoreIgnoredSites();
        Vault.Current.FlushNow();
    }

    private static List<TopSite> FromHistory()
    {
        // Newest first: on equal visit counts, the first-seen, most recent page keeps the lead.
        var entries = HistoryStore.Current.Recent(Vault.Current.Settings.MaxHistory);
        var aggregate = new Dictionary<string, TopSite>(StringComparer.OrdinalIgnoreCase);
        var best = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            var site = SiteOf(entry.Url);
            if (site is null) continue;

            if (!aggregate.TryGetValue(site, out var tile))
            {
                aggregate[site] = new TopSite
                {
                    Site = site,
                    Url = entry.Url,
                    Title = entry.Title,
                    Visits = entry.VisitCount,
                    LastVisitUtc = entry.LastVisitUtc,
                };
                best[site] = entry.VisitCount;
                continue;
            }

            tile.Visits += entry.VisitCount;
            if (entry.LastVisitUtc > tile.LastVisitUtc) tile.LastVisitUtc = entry.LastVisitUtc;

            // Lead with the host's most-visited page — that is what a tap should revisit.
            if (entry.VisitCount > best[site])
            {
                best[site] = entry.VisitCount;
                tile.Url = entry.Url;
                tile.Title = entry.Title;
            }
        }

        return [.. aggregate.Values
            .OrderByDescending(Score)
            .ThenByDescending(t => t.LastVisitUtc)];
    }

    /// <summary>
    /// Visits weighted by how recently the site was last visited.
    /// </summary>
    private static double Score(TopSite site)
    {
        var days = (DateTime.UtcNow - site.LastVisitUtc).TotalDays;
        // Ten visits today score 40, ten visits three days ago 20, and ten visits two months ago
        // 5.
        var recency = days < 1 ? 4.0 : days < 7 ? 2.0 : days < 30 ? 1.0 : 0.5;
        return site.Visits * recency;
    }

    /// <summary>Shared with `HistoryStore` so both use the same site identity.</summary>
    internal static string? SiteOf(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return null;
        // Only http and https have a site, so file: and internal pages never become tiles.
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return null;

        var host = parsed.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        return host.Length == 0 ? null : host;
    }

    private static string? Normalise(string? site)
    {
        var key = (site ?? "").Trim().ToLowerInvariant();
        // 253 characters is the longest DNS name; longer or blank input is rejected.
        return key.Length == 0 || key.Length > 253 ? null : key;
    }
}
