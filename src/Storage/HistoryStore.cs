using System.Text.Json.Serialization;
using eldeDor.App;
using Timer = System.Threading.Timer;

namespace eldeDor.Storage;

/// <summary>
/// The dedicated history file.
///
/// Own file, own debounced timer: a navigation does not rewrite and re-encrypt the vault.
///
/// First run migrates the vault's legacy `RecentUrls`; once migrated that list is never
/// re-imported, so cleared history stays cleared.
/// </summary>
internal sealed class HistoryStore
{
    /// <summary>
    /// Lazy construction means the first caller pays for loading the file and the vault migration;
    /// every later caller shares the one instance.
    /// </summary>
    private static readonly Lazy<HistoryStore> Instance = new(() => new HistoryStore());

    private const int FlushDelayMs = 1500;

    internal static HistoryStore Current => Instance.Value;

    private readonly object _gate = new();
    private readonly object _saveGate = new();
    /// <summary>
    /// Keys compare case-insensitively, so two URLs differing only in letter case are recorded as
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, HistoryEntry> _byUrl = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _flushTimer;
    private bool _dirty;

    private HistoryStore()
    {
        // A missing or unreadable file yields an empty store, so construction never fails on a bad
        // history file.
        var data = ProtectedJsonFile.Load<HistoryData>(AppInfo.HistoryPath);
        foreach (var entry in data.Entries)
        {
            if (!string.IsNullOrWhiteSpace(entry.Url))
                _byUrl[entry.Url] = entry;
        }

        // Runs before the timer exists; MarkDirty tolerates the null timer, so the timer is armed
        // below when the migration left entries to write.
        MigrateFromVault();
        // Created disarmed; MarkDirty arms it, so no write happens until something changes.
        _flushTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        if (_dirty) _flushTimer.Change(FlushDelayMs, Timeout.Infinite);
    }

    /// <summary>
    /// One-shot import of the vault's legacy history list. The source is emptied so it never
    /// repopulates this store.
    /// </summary>
    private void MigrateFromVault()
    {
        var legacy = Vault.Current.TakeLegacyHistory();
        if (legacy is null) return;

        // Legacy lists are oldest-first with no timestamps kept; spread them one second apart
        // in that order so the relative order survives.
        var stamp = DateTime.UtcNow.AddSeconds(-legacy.Count);
        foreach (var url in legacy)
        {
            stamp = stamp.AddSeconds(1);
            // The stamp advances even for skipped URLs, keeping each kept URL at its original
            // offset.
            if (string.IsNullOrWhiteSpace(url) || _byUrl.ContainsKey(url)) continue;
            _byUrl[url] = new HistoryEntry { Url = url, LastVisitUtc = stamp, VisitCount = 1 };
        }

        // Set even when every legacy URL was skipped, so a non-null legacy list always causes one
        // save.
        _dirty = true;
    }

    /// <summary>
    /// Record a visit.
    /// </summary>
    internal void Record(string url, string? title = null)
    {
        if (!IsRecordable(url)) return;
        // Lookups and stored keys use the trimmed URL, so padded and unpadded forms share an
        // entry.
        var key = url.Trim();

        lock (_gate)
        {
            if (_byUrl.TryGetValue(key, out var entry))
            {
                entry.VisitCount++;
                entry.LastVisitUtc = DateTime.UtcNow;
                if (!string.IsNullOrWhiteSpace(title))
                    entry.Title = title;
            }
            else
            {
                _byUrl[key] = new HistoryEntry
                {
                    Url = key,
                    Title = string.IsNullOrWhiteSpace(title) ? null : title,
                    LastVisitUtc = DateTime.UtcNow,
                    VisitCount = 1,
                };
            }
            // Each call restarts the 1.5 s delay, so a burst of visits ends in a single write.
            MarkDirty();
        }
    }

    /// <summary>
    /// Sets the title of an already recorded page once it is known.
    /// </summary>
    internal void SetTitle(string url, string title)
    {
        if (!IsRecordable(url) || string.IsNullOrWhiteSpace(title)) return;

        lock (_gate)
        {
            if (!_byUrl.TryGetValue(url.Trim(), out var entry)) return;
            // An unchanged title does not mark the store dirty, avoiding a needless re-encrypted
            // write.
            if (string.Equals(entry.Title, title, StringComparison.Ordinal)) return;
            entry.Title = title;
            MarkDirty();
        }
    }

    /// <summary>
    /// Local history, NEWEST FIRST.
    /// </summary>
    internal List<HistoryEntry> Recent(int max)
    {
        // A negative max yields an empty list, as Take does.
        lock (_gate)
            return [.. _byUrl.Values.OrderByDescending(e => e.LastVisitUtc).Take(max)];
    }

    /// <summary>
    /// Suggestions for a typed query. The shape of the query decides:
    /// - the query names only a host → TOP SITES, each once
    /// - the query reaches past the host → PAGES, matched against the whole URL
    /// </summary>
    internal List<Suggestion> Suggest(string query, int max)
    {
        // Empty or whitespace queries return no suggestions rather than every entry.
        if (string.IsNullOrWhiteSpace(query)) return [];

        var q = query.Trim();
        return NamesOnlyAHost(q) ? SuggestSites(q, max) : SuggestPages(q, max);
    }

    private static bool NamesOnlyAHost(string q)
    {
        var body = q;
        var scheme = body.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) body = body[(scheme + 3)..];
        return body.IndexOfAny(PastTheHost) < 0; // '/', '?', '#' or a space mean the user is off the host
    }

    private static readonly char[] PastTheHost = ['/', '?', '#', ' ', '\t'];

    /// <summary>
    /// One row per site whose host contains the fragment, ranked by tier, visits and recency.
    ///
    /// - TIER 3 — the host starts with the fragment.
    /// - TIER 2 — the fragment starts a label inside the host.
    /// - TIER 1 — the fragment appears elsewhere in the host.
    ///
    /// A row completes to the site's root page where one was visited, otherwise to the root
    /// of its most visited page.
    /// </summary>
    private List<Suggestion> SuggestSites(string q, int max)
    {
        var frag = Bare(q);
        var sites = new Dictionary<string, SiteRow>(StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            foreach (var entry in _byUrl.Values)
            {
                // Non-http(s) and unparsable URLs have no site and are left out of site
                // suggestions.
                var site = SiteKeyOf(entry.Url, out var root, out var isRoot);
                if (site is null)
                    continue;

                if (!sites.TryGetValue(site, out var row))
                {
                    // The tier is computed once per site, on its first entry; a site scoring 0 is
                    // skipped on that entry and checked again on later ones.
                    var tier = SiteScore(site, frag);
                    if (tier == 0)
                        continue;
                    row = new SiteRow { Tier = tier };
                    sites[site] = row;
                }

                row.Visits += entry.VisitCount;
                if (entry.LastVisitUtc > row.LastVisitUtc)
                    row.LastVisitUtc = entry.LastVisitUtc;

                if (isRoot)
                {
                    // A site's own ROOT page always leads the completion.
                    if (!row.HasRoot || entry.VisitCount > row.Lead)
                    {
                        row.HasRoot = true;
                        row.Lead = entry.VisitCount;
                        row.Url = entry.Url;
                        row.Title = entry.Title;
                    }
                }
                else if (!row.HasRoot && entry.VisitCount > row.Lead)
                {
                    row.Lead = entry.VisitCount;
                    row.Url = root;
                    row.Title = null;
                }
            }
        }

        return [.. sites.Values
            .OrderByDescending(s => s.Tier)
            .ThenByDescending(s => s.Visits)
            .ThenByDescending(s => s.LastVisitUtc)
            .Take(max)
            .Select(s => new Suggestion(s.Url, s.Title))];
    }

    /// <summary>
    /// Pages matching the query anywhere in the URL or title, ranked by match, visits and recency.
    /// </summary>
    private List<Suggestion> SuggestPages(string q, int max)
    {
        lock (_gate)
        {
            // Score is computed once per entry and reused for filtering and ordering.
            return [.. _byUrl.Values
                .Select(e => new { entry = e, score = Score(e, q) })
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score)
                .ThenByDescending(x => x.entry.VisitCount)
                .ThenByDescending(x => x.entry.LastVisitUtc)
                .Take(max)
                .Select(x => new Suggestion(x.entry.Url, x.entry.Title))];
        }
    }

    private static int Score(HistoryEntry entry, string q)
    {
        var url = entry.Url;
        if (url.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            return 3;   // the whole URL starts with the query
        if (Bare(url).StartsWith(q, StringComparison.OrdinalIgnoreCase))
            return 2;   // starts with it once scheme and www. are gone
        if (url.Contains(q, StringComparison.OrdinalIgnoreCase))
            return 1;

        var title = entry.Title;
        if (!string.IsNullOrEmpty(title) && title.Contains(q, StringComparison.OrdinalIgnoreCase))
            return 1;

        return 0;
    }

    private static int SiteScore(string site, string frag)
    {
        if (site.StartsWith(frag, StringComparison.OrdinalIgnoreCase))
            return 3;   // host STARTS with the typed prefix

        var at = site.IndexOf(frag, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return 0;

        // inside the host: right after a label separator (2), otherwise (1)
        for (var i = at; i >= 0; i = site.IndexOf(frag, i + 1, StringComparison.OrdinalIgnoreCase))
            if (site[i - 1] == '.')
                return 2;

        return 1;
    }

    /// <summary>
    /// The site key of a URL, the root address it completes to, and whether it is the site's root.
    /// </summary>
    private static string? SiteKeyOf(string url, out string root, out bool isRoot)
    {
        root = "";
        isRoot = false;
        var site = TopSites.SiteOf(url);
        if (site is null) return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return null;

        root = parsed.GetLeftPart(UriPartial.Authority) + "/";
        isRoot = parsed.AbsolutePath == "/"
              && parsed.Query.Length == 0
              && parsed.Fragment.Length == 0;

        // The key keeps a non-default port so that two servers on one host do not merge.
        return parsed.IsDefaultPort ? site : $"{site}:{parsed.Port}";
    }

    /// <summary>The URL without its scheme and a leading `www.` — what the fragment is matched against.</summary>
    private static string Bare(string url)
    {
        var body = url;
        var scheme = body.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) body = body[(scheme + 3)..];
        if (body.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) body = body[4..];
        return body;
    }

    /// <summary>Deletes all history.</summary>
    internal void Clear()
    {
        lock (_gate)
        {
            _byUrl.Clear();
            MarkDirty();
        }
    }

    /// <summary>Deletes a single entry.</summary>
    internal void Remove(string url)
    {
        lock (_gate)
        {
            // Removal matches case-insensitively but the URL is not trimmed here, unlike in
            // Record.
            if (_byUrl.Remove(url))
                MarkDirty();
        }
    }

    /// <summary>Number of recorded entries.</summary>
    internal int Count { get { lock (_gate) return _byUrl.Count; } }

    /// <summary>For graceful shutdown.</summary>
    internal void FlushNow() => Flush();

    private static bool IsRecordable(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        var u = url.Trim();
        if (u.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return false;
        if (u.StartsWith("eldedor://", StringComparison.OrdinalIgnoreCase)) return false;
        // DevTools windows are not browsing.
        if (u.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase)) return false;
        if (u.StartsWith("chrome-devtools://", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private void MarkDirty()
    {
        _dirty = true;
        // The null check covers calls made during construction, before the timer is assigned.
        _flushTimer?.Change(FlushDelayMs, Timeout.Infinite);
    }

    private void Flush()
    {
        HistoryData snapshot;
        // The limit is read outside the lock so the vault is not touched while _gate is held.
        var limit = Vault.Current.Settings.MaxHistory;

        // One save at a time, each taking its snapshot after the last one was written, so an older
        // snapshot never overwrites a newer one and two saves never share the temp file.
        lock (_saveGate)
        {
            lock (_gate)
            {
                if (!_dirty) return;
                _dirty = false;
                // Disarms any pending tick, since this flush already takes in every change made so
                // far.
                _flushTimer.Change(Timeout.Infinite, Timeout.Infinite);

                if (_byUrl.Count > limit)
                {
                    // Oldest by last visit go first; with 1,005 entries and a limit of 1,000, the five
                    // least recently visited are dropped. The list is materialised before removing, as
                    // the dictionary cannot change while enumerated.
                    foreach (var old in _byUrl.Values.OrderBy(e => e.LastVisitUtc).Take(_byUrl.Count - limit).Select(e => e.Url).ToList())
                        _byUrl.Remove(old);
                }

                // The snapshot is built under the lock and saved outside it, so recording is not
                // blocked by encryption and disk IO.
                snapshot = new HistoryData { Entries = [.. _byUrl.Values.OrderBy(e => e.LastVisitUtc)] };
            }

            try { ProtectedJsonFile.Save(AppInfo.HistoryPath, snapshot); }
            catch (IOException) { lock (_gate) _dirty = true; }
        }
    }

    /// <summary>One host, fully aggregated, ready to become a row.</summary>
    private sealed class SiteRow
    {
        internal string Url = "";
        internal string? Title;
        internal int Tier;
        internal int Visits;
        /// <summary>
        /// -1 lets the first entry of a site take the lead even with a zero visit count.
        /// </summary>
        internal int Lead = -1;         // visit count of whatever Url already holds
        internal DateTime LastVisitUtc;
        internal bool HasRoot;          // Url is the site's root — never displace it
    }
}
