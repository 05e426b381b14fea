using System.Linq;

namespace eldeDor.Storage;

internal sealed class FaviconEntry {
    public string Mime { get; set; } = "";
    // Base64 of the raw bytes, held without a data-URI prefix.
    public string Data { get; set; } = "";
    public System.DateTime FetchedUtc { get; set; }
    public string Url { get; set; } = "";
}

internal sealed class FaviconData {
    public System.Collections.Generic.Dictionary<string, FaviconEntry> Icons { get; set; } = new();
}

/// <summary>One icon per visited site, saved through <c>ProtectedJsonFile</c>.</summary>
internal sealed class FaviconStore {
    /// <summary>
    /// The file is read on first use of Current, exactly once, even when several threads ask at the
    /// same time.
    /// </summary>
    static readonly System.Lazy<FaviconStore> Instance = new System.Lazy<FaviconStore>(() => new FaviconStore(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    internal static FaviconStore Current { get { return Instance.Value; } }
    readonly object _gate = new object();
    /// <summary>
    /// Site keys match regardless of case, both on lookup and after load, because loaded entries
    /// are copied into this comparer.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, FaviconEntry> _icons = new System.Collections.Generic.Dictionary<string, FaviconEntry>(System.StringComparer.OrdinalIgnoreCase);
    const int FlushDelayMs = 2500;
    const int MaxIcons = 200;
    internal const int MaxBytes = 65536;
    readonly System.Threading.Timer _flushTimer;
    bool _dirty;
    // Re-downloaded once they are this old, so a site that changes its icon is noticed rather than kept for life.
    static readonly System.TimeSpan Freshness = System.TimeSpan.FromDays(14);

    /// <summary>Fires with the site key whenever a NEW icon is stored, or null after a clear. An unchanged re-fetch does not fire it.</summary>
    internal static event System.Action<string> Changed;

    FaviconStore() {
        var loaded = ProtectedJsonFile.Load<FaviconData>(App.AppInfo.FaviconPath);
        // Entries with blank keys, null values or no data are dropped while loading, so the
        // lookups below can assume Data is non-null.
        foreach (var kv in loaded.Icons)
            if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null && kv.Value.Data != null && kv.Value.Data.Length > 0) _icons[kv.Key] = kv.Value;
        _flushTimer = new System.Threading.Timer(_ => Flush(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>The icon as a data URI, or null when nothing is stored.</summary>
    internal string DataUri(string site) {
        lock (_gate) {
            return _icons.TryGetValue(site, out var e) && e.Data.Length > 0 ? "data:" + e.Mime + ";base64," + e.Data : null;
        }
    }

    internal System.Nullable<(string Mime, byte[] Bytes)> Raw(string site) {
        lock (_gate) {
            if (!_icons.TryGetValue(site, out var e) || e.Data.Length == 0) return null;
            try { return (e.Mime, System.Convert.FromBase64String(e.Data)); }
            catch (System.FormatException) { return null; }
        }
    }

    internal bool Needs(string site, string url) {
        lock (_gate) {
            // Any of three things triggers a fetch: no stored icon, an icon that came from a
            // different address, or one older than Freshness.
            return !_icons.TryGetValue(site, out var e) || e.Data.Length == 0
                || !string.Equals(e.Url, url, System.StringComparison.Ordinal)
                || System.DateTime.UtcNow - e.FetchedUtc > Freshness;
        }
    }

    /// <summary>Stores freshly downloaded bytes. Rejects anything over <see cref="MaxBytes"/> or without a recognised image signature.</summary>
    internal bool Store(string site, string url, byte[] bytes) {
        if (string.IsNullOrWhiteSpace(site) || bytes.Length == 0 || bytes.Length > MaxBytes) return false;
        var mime = Sniff(bytes);
        if (mime == null) return false;
        var data = System.Convert.ToBase64String(bytes);
        lock (_gate) {
            // Only identical bytes count as unchanged. The entry is still rewritten, so its
            // timestamp refreshes and it survives Trim.
            var previous = _icons.TryGetValue(site, out var old) && old.Data == data;
            _icons[site] = new FaviconEntry {
                Mime = mime, Data = data, FetchedUtc = System.DateTime.UtcNow, Url = url,
            };
            Trim();
            MarkDirty();
            // Returning inside the lock skips the event, which is raised only outside the lock for
            // new or changed icons.
            if (previous) return true;  // re-fetch of an unchanged icon: nothing for a new tab to redraw over
        }
        Changed?.Invoke(site);
        return true;
    }

    /// <summary>Empties memory and, at the next flush, the on-disk file.</summary>
    internal void Clear() {
        lock (_gate) {
            if (_icons.Count == 0) return;
            _icons.Clear();
            MarkDirty();
        }
        Changed?.Invoke(null);
    }

    /// <summary>How many icons are stored.</summary>
    internal int Count { get { lock (_gate) return _icons.Count; } }

    internal void FlushNow() { Flush(); }

    static string Sniff(byte[] b) {
        // The MIME type comes from the leading bytes, not from the server, so a mislabelled
        // response cannot set it.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b.Length >= 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x01 && b[3] == 0x00) return "image/x-icon";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
        if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D) return "image/bmp";
        return null;
    }

    void Trim() {
        if (_icons.Count <= MaxIcons) return;
        // Evicts the oldest fetches first. The icon just stored has the newest timestamp, so it is
        // never the one removed.
        foreach (var k in _icons.OrderBy(kv => kv.Value.FetchedUtc).Take(_icons.Count - MaxIcons).Select(kv => kv.Key).ToList()) _icons.Remove(k);
    }

    void MarkDirty() { _dirty = true; _flushTimer?.Change(FlushDelayMs, System.Threading.Timeout.Infinite); }

    void Flush() {
        FaviconData snapshot;
        // Takes a snapshot under the lock and writes it outside, so a slow disk never blocks
        // readers or Store.
        lock (_gate) { if (!_dirty) return; _dirty = false; _flushTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); snapshot = new FaviconData { Icons = new System.Collections.Generic.Dictionary<string, FaviconEntry>(_icons, System.StringComparer.OrdinalIgnoreCase) }; }
        try { ProtectedJsonFile.Save(App.AppInfo.FaviconPath, snapshot); }
        catch (System.IO.IOException) { lock (_gate) _dirty = true; }
    }
}
