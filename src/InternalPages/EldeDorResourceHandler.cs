/*
 * Serves the browser's internal pages from a GET request's host name. Depending on its query
 * string, a request either gets HTML from InternalPageBuilder or performs one action.
 * ProcessRequestAsync parses the query once into a case-insensitive dictionary that every handler
 * reads. Each path ends in Respond or Redirect, which fill the base ResourceHandler's status,
 * headers and stream and then continue the callback. Action handlers call static stores such as
 * TopSites, DownloadCenter, BookmarkStore and Vault. Because the redirect target drops the action
 * parameters, reloading the page does not repeat the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CefSharp;
using eldeDor.Browser;
using eldeDor.Storage;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.InternalPages;

// =============================================================================
// Answers every `eldedor://` address with generated HTML. No file on disk:
// the handler builds a byte stream in memory. Actions on these pages arrive
// as query strings and are answered with a redirect back to the page.
// =============================================================================
internal sealed class EldeDorResourceHandler : ResourceHandler
{
    /// <summary>
    /// Browser that made the request, kept only so a download retry can start a new download in it;
    /// may be null.
    /// </summary>
    private readonly IBrowser? _browser;

    internal EldeDorResourceHandler(IBrowser? browser)
        : base("text/html", null, autoDisposeStream: false)
    {
        _browser = browser;
    }

    public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
    {
        // The callback is disposed when this block exits, after Respond or Redirect has already
        // called Continue on it.
        using (callback)
        {
            try
            {
                // Anything but GET (compared case-insensitively) gets 405, so form posts never
                // reach the action handlers.
                if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                    return Respond(callback, 405, "Method Not Allowed", "text/plain", "Method not allowed.");

                var uri = new Uri(request.Url);
                var q = ParseQuery(uri.Query);

                // The host picks the page, lowercased first so a host such as "About" still
                // matches "about"; unknown hosts get a plain-text 404.
                return uri.Host.ToLowerInvariant() switch
                {
                    "dashboard" => HandleDashboard(callback, q),
                    "about" => Respond(callback, 200, "OK", "text/html", InternalPageBuilder.About()),
                    "history" => Respond(callback, 200, "OK", "text/html", InternalPageBuilder.History()),
                    "downloads" => HandleDownloads(callback, q),
                    "bookmarks" => HandleBookmarks(callback, q),
                    "settings" => HandleSettings(callback, q),
                    "config" => Redirect(callback, "eldedor://settings/"),
                    _ => Respond(callback, 404, "Not Found", "text/plain", "404 Not found.")
                };
            }
            catch (Exception ex)
            {
                // Any exception from a handler or store becomes a 500 whose body is the exception
                // text, so the request still completes.
                return Respond(callback, 500, "Internal Error", "text/plain", ex.ToString());
            }
        }
    }

    // ---- dashboard ---------------------------------------------------------

    private CefReturnValue HandleDashboard(ICallback callback, Dictionary<string, string> q)
    {
        // Only the first matching action runs, in the order pin, unpin, ignore, restore; a query
        // carrying several acts on the first alone.
        if (q.TryGetValue("pin", out var pin)) { TopSites.Pin(pin); return Redirect(callback, "eldedor://dashboard/"); }
        if (q.TryGetValue("unpin", out var unpin)) { TopSites.Unpin(unpin); return Redirect(callback, "eldedor://dashboard/"); }
        if (q.TryGetValue("ignore", out var ignore)) { TopSites.Ignore(ignore); return Redirect(callback, "eldedor://dashboard/"); }
        if (q.ContainsKey("restore")) { TopSites.RestoreIgnored(); return Redirect(callback, "eldedor://dashboard/"); }
        return Respond(callback, 200, "OK", "text/html", InternalPageBuilder.Dashboard());
    }

    // ---- downloads ---------------------------------------------------------

    private CefReturnValue HandleDownloads(ICallback callback, Dictionary<string, string> q)
    {
        // Each action redirects to the bare downloads page, so only a plain visit reaches
        // Acknowledge below.
        if (q.TryGetValue("stop", out var stop)) { DownloadCenter.Stop(stop); return Redirect(callback, "eldedor://downloads/"); }
        if (q.TryGetValue("remove", out var remove)) { DownloadCenter.Remove(remove); return Redirect(callback, "eldedor://downloads/"); }
        if (q.TryGetValue("show", out var show)) { DownloadCenter.Reveal(show); return Redirect(callback, "eldedor://downloads/"); }
        if (q.ContainsKey("clear")) { DownloadCenter.ClearFinished(); return Redirect(callback, "eldedor://downloads/"); }
        if (q.TryGetValue("retry", out var retry))
        {
            // TakeForRetry yields the source address to fetch again, or null, in which case
            // nothing is started and the page is simply shown again.
            var source = DownloadCenter.TakeForRetry(retry);
            if (source != null) Refetch(source);
            return Redirect(callback, "eldedor://downloads/");
        }

        // Acknowledge runs only when the list is actually rendered, never on an action request.
        DownloadCenter.Acknowledge();
        return Respond(callback, 200, "OK", "text/html", InternalPageBuilder.Downloads());
    }

    // ---- bookmarks ---------------------------------------------------------

    private CefReturnValue HandleBookmarks(ICallback callback, Dictionary<string, string> q)
    {
        // "save" is checked before every other action, so an edit form that also carries other
        // keys is treated as an edit.
        if (q.ContainsKey("save")) { ApplyBookmarkEdit(q); return Redirect(callback, "eldedor://bookmarks/"); }
        if (q.ContainsKey("create")) { BookmarkStore.AddFolder(Get(q, "name"), Get(q, "folder")); return Redirect(callback, "eldedor://bookmarks/"); }

        if (q.TryGetValue("remove", out var remove))
        {
            // An entry with a positive weight is not removed here; the page is reopened with
            // confirm set to its id, and the "purge" action below removes it unconditionally.
            if (BookmarkStore.Weight(remove) > 0)
                return Redirect(callback, "eldedor://bookmarks/?confirm=" + Uri.EscapeDataString(remove));
            BookmarkStore.Remove(remove);
            return Redirect(callback, "eldedor://bookmarks/");
        }

        // Reorder takes a step of -1 for up and +1 for down.
        if (q.TryGetValue("up", out var up)) { BookmarkStore.Reorder(up, -1); return Redirect(callback, "eldedor://bookmarks/"); }
        if (q.TryGetValue("down", out var down)) { BookmarkStore.Reorder(down, +1); return Redirect(callback, "eldedor://bookmarks/"); }
        if (q.TryGetValue("purge", out var purge)) { BookmarkStore.Remove(purge); return Redirect(callback, "eldedor://bookmarks/"); }

        // The edit, new and confirm values are passed through as strings, empty when absent.
        return Respond(callback, 200, "OK", "text/html",
            InternalPageBuilder.Bookmarks(Get(q, "edit"), Get(q, "new"), Get(q, "confirm")));
    }

    private static void ApplyBookmarkEdit(Dictionary<string, string> q)
    {
        var id = Get(q, "id");
        // Without an id nothing changes, not even the name.
        if (id.Length == 0) return;

        // The name is passed as given, which is the empty string when the field is missing.
        BookmarkStore.Rename(id, Get(q, "name"));

        var url = Get(q, "url");
        // A URL is applied only when non-empty and accepted by UrlHelper.IsBookmarkable; otherwise
        // the old one stays.
        if (url.Length > 0 && UrlHelper.IsBookmarkable(url)) BookmarkStore.SetUrl(id, url);

        var folder = Get(q, "folder");
        if (folder.Length > 0) BookmarkStore.Move(id, folder);
    }

    private void Refetch(string url)
    {
        // The field is copied to a local so the null and disposed checks and the later call all
        // use the same instance.
        var browser = _browser;
        if (browser == null || browser.IsDisposed) return;

        // The download is started on CEF's UI thread. Disposal is checked again there because the
        // browser can close before the task runs, and ObjectDisposedException from that race is
        // swallowed.
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            try { if (!browser.IsDisposed) browser.GetHost()?.StartDownload(url); }
            catch (ObjectDisposedException) { }
        });
    }

    // ---- settings ----------------------------------------------------------

    private CefReturnValue HandleSettings(ICallback callback, Dictionary<string, string> q)
    {
        if (q.ContainsKey("clearhistory"))
        {
            // History and favicons are cleared and flushed right away, then the redirect adds
            // saved=1 so the page shows its confirmation.
            HistoryStore.Current.Clear();
            HistoryStore.Current.FlushNow();
            FaviconStore.Current.Clear();
            FaviconStore.Current.FlushNow();
            return Redirect(callback, "eldedor://settings/?saved=1");
        }

        if (q.ContainsKey("clearlocation"))
        {
            Vault.Current.ClearLocationDecisions();
            Vault.Current.FlushNow();
            return Redirect(callback, "eldedor://settings/?saved=1");
        }

        // This does not return: revealing the archive falls through to the save check and then to
        // rendering the page.
        if (q.ContainsKey("revealarchive")) VersionArchive.Reveal();

        if (q.ContainsKey("save"))
        {
            // archivepurge wins over archivekeep. With neither, Ask lets ApplySettings decide
            // whether unticking the archive box needs confirmation first.
            var choice = q.ContainsKey("archivepurge") ? ArchiveChoice.Purge
                : q.ContainsKey("archivekeep") ? ArchiveChoice.Keep
                : ArchiveChoice.Ask;
            var (confirm, askCertificates) = ApplySettings(q, choice);

            // Flags are added to the redirect so the rendered page can show the archive or
            // certificate prompt, for example "?saved=1&confirmcerts=1".
            var target = "eldedor://settings/?saved=1";
            if (confirm) target += "&confirmarchive=1";
            if (askCertificates) target += "&confirmcerts=1";
            return Redirect(callback, target);
        }

        return Respond(callback, 200, "OK", "text/html",
            InternalPageBuilder.Settings(
                q.ContainsKey("saved"),
                q.ContainsKey("confirmarchive"),
                q.ContainsKey("confirmcerts")));
    }

    private static (bool, bool) ApplySettings(Dictionary<string, string> q, ArchiveChoice choice)
    {
        bool confirm = false;
        bool askCertificates = false;
        // Read before the update so revocation can be triggered only on a change from allowed to
        // disallowed.
        var previousCertificates = Vault.Current.Settings.AllowInvalidCertificates;

        Vault.Current.Update(d =>
        {
            var s = d.Settings;

            var language = Get(q, "language");
            // The language must match a known locale name case-insensitively and is stored in that
            // locale's own spelling; unknown values are ignored.
            var match = Locale.Languages.FirstOrDefault(l =>
                string.Equals(l.Name, language, StringComparison.OrdinalIgnoreCase));
            if (match != null) s.Language = match.Name;

            var engine = Get(q, "engine");
            var customTemplate = Get(q, "template");
            // A non-empty engine other than "custom" becomes the template directly. Otherwise a
            // custom template is used only if it contains the {q} placeholder, and if neither
            // applies the old template stays.
            if (!string.IsNullOrWhiteSpace(engine) && engine != "custom") s.SearchTemplate = engine;
            else if (!string.IsNullOrWhiteSpace(customTemplate) && customTemplate.Contains("{q}"))
                s.SearchTemplate = customTemplate;

            var homepage = Get(q, "homepage");
            if (!string.IsNullOrWhiteSpace(homepage)) s.Homepage = homepage.Trim();

            var newTab = Get(q, "newtab");
            if (!string.IsNullOrWhiteSpace(newTab)) s.NewTabPage = newTab.Trim();

            // Text that fails to parse leaves the limit unchanged; parsed numbers go through
            // ClampHistory.
            if (int.TryParse(Get(q, "maxhistory"), out var max)) s.MaxHistory = AppSettings.ClampHistory(max);

            s.TextColor = Colour(q, "text", s.TextColor);
            s.HighlightColor = Colour(q, "highlight", s.HighlightColor);
            s.PassiveColor = Colour(q, "passive", s.PassiveColor);
            s.FieldColor = Colour(q, "field", s.FieldColor);
            s.BorderColor = Colour(q, "border", s.BorderColor);

            // Checkbox settings take their state from whether the key is present, since HTML forms
            // omit unticked boxes, so a missing key turns each of these off.
            s.RestoreSession = q.ContainsKey("restore");
            s.AskWhereToSaveDownloads = q.ContainsKey("askdownload");
            s.ShowBookmarksBar = q.ContainsKey("bookmarks");
            s.LocationEnabled = q.ContainsKey("location");

            // With certaccept, the setting turns on only when certrisk is present and the token
            // redeems; otherwise a prompt is requested unless it is already on. Without
            // certaccept, an unticked badcerts box turns it off, and a ticked box while it is
            // still off asks instead of enabling.
            if (q.TryGetValue("certaccept", out var token))
            {
                // Trusted only when paired with the form's own token, so the link can't be forged from elsewhere on the page
                if (q.ContainsKey("certrisk") && CertificateConsent.Redeem(token))
                    s.AllowInvalidCertificates = true;
                else
                    askCertificates = !s.AllowInvalidCertificates;
            }
            else if (!q.ContainsKey("badcerts"))
            {
                s.AllowInvalidCertificates = false;
            }
            else if (!s.AllowInvalidCertificates)
            {
                askCertificates = true;
            }

            switch (choice)
            {
                case ArchiveChoice.Purge:
                    s.ArchiveOldVersions = false;
                    break;
                case ArchiveChoice.Keep:
                    s.ArchiveOldVersions = true;
                    break;
                default:
                    {
                        // Unticking the box with copies already on disk asks first instead of dropping them
                        var keep = q.ContainsKey("archive");
                        // Example: box unticked, archiving currently on and two copies in the
                        // archive gives confirm true, so archiving stays on (false | true) until
                        // the user picks purge or keep.
                        confirm = !keep && s.ArchiveOldVersions && VersionArchive.Contents().Count > 0;
                        s.ArchiveOldVersions = keep | confirm;
                        break;
                    }
            }
        });

        // The purge runs after the update has already switched archiving off.
        if (choice == ArchiveChoice.Purge) VersionArchive.Purge();
        // Leaving invalid certificates allowed, or turning them on, never revokes; only a change
        // from on to off does.
        if (previousCertificates && !Vault.Current.Settings.AllowInvalidCertificates) CertificatePolicy.Revoke();

        // Settings are flushed before theme and language are reapplied from the stored values.
        Vault.Current.FlushNow();
        Theme.Reload();
        Locale.Use(Vault.Current.Settings.Language);

        if (Vault.Current.Settings.ArchiveOldVersions)
        {
            // The staged setup path is null when no update is pending, and that null is passed to
            // Capture as is; the capture runs in the background so the redirect is not delayed.
            var staged = UpdateChecker.PendingUpdate()?.SetupPath;
            Task.Run(() => VersionArchive.Capture(staged));
        }

        return (confirm, askCertificates);
    }

    // ---- helpers -----------------------------------------------------------

    private static string Colour(Dictionary<string, string> q, string key, string current)
    {
        var value = Get(q, key);
        // Values that Theme does not recognise, including an absent key (empty string), keep the
        // current colour.
        return Theme.IsKnown(value) ? value : current;
    }

    private CefReturnValue Redirect(ICallback callback, string location)
    {
        // The empty body and Location header make the browser load the target; no-store keeps the
        // page from being cached, so it is regenerated after each action.
        StatusCode = 302;
        StatusText = "Found";
        MimeType = "text/html";
        Stream = new MemoryStream(new byte[0]);
        Headers["Location"] = location;
        Headers["Cache-Control"] = "no-store";
        callback.Continue();
        return CefReturnValue.Continue;
    }

    private CefReturnValue Respond(ICallback callback, int status, string statusText, string mime, string content)
    {
        StatusCode = status;
        StatusText = statusText;
        MimeType = mime;
        // The content is encoded as UTF-8 into a fresh stream that replaces any stream set earlier
        // on this handler.
        Stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        Headers["Cache-Control"] = "no-store";
        callback.Continue();
        return CefReturnValue.Continue;
    }

    private static string Get(Dictionary<string, string> q, string key) =>
        q.TryGetValue(key, out var value) ? value : "";

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys are case-insensitive, so "PIN=x" is found as "pin"; a later duplicate key
        // overwrites an earlier one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query)) return result;

        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var rawKey = eq < 0 ? pair : pair[..eq];
            // A pair without '=' maps its key to the empty string, which is enough for the
            // presence checks used by the handlers.
            var rawValue = eq < 0 ? "" : pair[(eq + 1)..];

            try
            {
                // '+' becomes a space before unescaping, so "pin=a%2Bb+c" yields "a+b c"; a pair
                // whose unescaping throws UriFormatException is dropped.
                result[Uri.UnescapeDataString(rawKey.Replace('+', ' '))] =
                           Uri.UnescapeDataString(rawValue.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
            }
        }
        return result;
    }

    private enum ArchiveChoice
    {
        /// <summary>
        /// Ask is the default value, used when the form names neither archivepurge nor archivekeep.
        /// </summary>
        Ask = 0,
        Purge = 1,
        Keep = 2,
    }
}
