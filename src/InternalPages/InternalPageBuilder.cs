using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using eldeDor.Browser;
using eldeDor.App;
using eldeDor.Storage;
using eldeDor.Ui;

namespace eldeDor.InternalPages
{
    /// <summary>
    /// Builds the HTML of the eldedor:// pages.
    /// </summary>
    internal static class InternalPageBuilder
    {
        /// <summary>
        /// Appended right after the settings form, so the form already exists when the script runs.
        /// Any change submits the whole form, except a box marked data-nosave. The scroll offset is
        /// stored in sessionStorage under one key before each submit and restored on the next load.
        /// The key is then removed, so a later visit starts at the top. The try blocks let the page
        /// still work where sessionStorage throws, just without restoring the scroll. Enter in a
        /// text box blurs it instead of submitting. Clicking any button also stores the offset,
        /// because buttons submit the form themselves.
        /// </summary>
        private const string AutoSaveScript = @"<script>
(function () {
  var f = document.querySelector('form.settings');
  if (!f) return;

  var KEY = 'psy-settings-scroll';

  try {
    var y = sessionStorage.getItem(KEY);
    if (y !== null) { sessionStorage.removeItem(KEY); window.scrollTo(0, parseInt(y, 10)); }
  } catch (e) {}

  function save() {
    try { sessionStorage.setItem(KEY, String(window.scrollY)); } catch (e) {}
    f.submit();
  }

  // A box marked data-nosave is part of a question rather than a setting, and the
  // question is answered by its own button - the certificate warning's risk box.
  f.addEventListener('change', function (e) {
    if (e.target && e.target.hasAttribute && e.target.hasAttribute('data-nosave')) return;
    save();
  });

  // Enable stays disabled until the risk box beside it is ticked. The handler refuses
  // an Enable without it too; this is only so the button says so before it is pressed.
  var risk = f.querySelector('input[name=certrisk]');
  var enable = f.querySelector('button[name=certaccept]');
  if (risk && enable) {
    var sync = function () { enable.disabled = !risk.checked; };
    risk.addEventListener('change', sync);
    sync();
  }

  f.addEventListener('keydown', function (e) {
    if (e.key !== 'Enter') return;
    var t = e.target;
    if (!t || t.tagName !== 'INPUT' || t.type !== 'text') return;

    // Blur rather than save outright, so the change event fires first and a value
    // that was not actually edited does not cost a reload.
    e.preventDefault();
    t.blur();
  });

  // The archive buttons submit with a name of their own; remember where we were for
  // those too.
  f.addEventListener('click', function (e) {
    var t = e.target;
    if (t && t.tagName === 'BUTTON') {
      try { sessionStorage.setItem(KEY, String(window.scrollY)); } catch (e2) {}
    }
  });
})();
</script>";

        // The Downloads page reloads itself while a transfer runs and puts the scroll
        // position back; a meta refresh covers a page with scripts turned off.
        private const string RefreshScript = @"
<noscript><meta http-equiv=""refresh"" content=""4""></noscript>
<script>
(function () {
  var key = 'downloads-scroll';
  var y = sessionStorage.getItem(key);
  if (y !== null) window.scrollTo(0, parseFloat(y));

  setTimeout(function () {
    sessionStorage.setItem(key, String(window.scrollY));
    location.replace(location.href);
  }, 1000);
})();
</script>";

        /// <summary>
        /// Built afresh on each call, so the labels come from the current language; the Id is what
        /// Render compares against its active argument.
        /// </summary>
        private static (string Id, string Url, string Label)[] NavItems() =>
        [
            ("dashboard", "eldedor://dashboard/", App.Locale.T("Dashboard")),
            ("about", "eldedor://about/", App.Locale.T("About")),
            ("settings", "eldedor://settings/", App.Locale.T("Settings")),
            ("history", "eldedor://history/", App.Locale.T("History")),
            ("downloads", "eldedor://downloads/", App.Locale.T("Downloads")),
            ("bookmarks", "eldedor://bookmarks/", App.Locale.T("Bookmarks")),
        ];

        /// <summary>
        /// Callers pass title and heading as plain text, because they are encoded here. The body is
        /// inserted raw and must already be finished markup. Pages build their body with the same
        /// Enc-based helpers.
        /// </summary>
        private static string Render(string title, string heading, string active, string body)
        {
            var nav = new StringBuilder();
            // Walks the fixed navigation list in order; the URLs come from NavItems itself, which
            // is why only the labels are encoded.
            foreach (var (id, url, label) in NavItems())
            {
                // The page being shown appears as plain text rather than as a link to itself; an
                // active value matching no Id, such as the empty string from Error, leaves every
                // entry a link.
                if (id == active)
                {
                    nav.Append("<span>").Append(Enc(label)).Append("</span>");
                    continue;
                }

                nav.Append("<a href=\"").Append(url).Append("\">").Append(Enc(label)).Append("</a>");
            }

            // The body is substituted last, so text inside it that happens to look like one of the
            // earlier placeholders is left untouched. The colour placeholders take hex strings
            // from the current theme, which makes each page follow the user's colour settings at
            // render time.
            return InternalPageAssets.ReadHtml("shell.html")
                .Replace("{{LANG}}", App.Locale.Current.Code)
                .Replace("{{DIR}}", App.Locale.RightToLeft ? "rtl" : "ltr")
                .Replace("{{TITLE}}", Enc(title))
                .Replace("{{HEADING}}", Enc(heading))
                .Replace("{{NAV}}", nav.ToString())
                .Replace("{{FG}}", Theme.Hex(Theme.Text))
                .Replace("{{FG_LIT}}", Theme.Hex(Theme.Lift(Theme.Text, 0.55)))
                .Replace("{{MUTED}}", Theme.Hex(Theme.Passive))
                .Replace("{{ACCENT}}", Theme.Hex(Theme.Highlight))
                .Replace("{{ON_ACCENT}}", Theme.Hex(Theme.OnHighlight))
                .Replace("{{PANEL}}", Theme.Hex(Theme.Field))
                .Replace("{{ON_PANEL}}", Theme.Hex(Theme.OnField))
                .Replace("{{BODY}}", body);
        }

        /// <summary>
        /// Draws the top-sites grid followed by a single restore link when any sites are ignored.
        /// The tiles and the ignored count are both read at the start of the call, so the page
        /// reflects the state at that moment.
        /// </summary>
        internal static string Dashboard()
        {
            var tiles = TopSites.Current();
            var ignored = Vault.Current.DashboardIgnored.Count;
            var body = new StringBuilder();

            // With no tiles the grid is replaced by an explanatory paragraph; the restore link
            // below can still appear if everything has been ignored.
            if (tiles.Count == 0)
            {
                body.Append("<p class=\"empty\">")
                    .Append(Enc(App.Locale.T("Nothing to show yet. Sites you visit become tiles here, newest and most-used first - pin the ones worth keeping, ignore the ones that are not.")))
                    .Append("</p>");
            }
            else
            {
                body.Append("<div class=\"tiles\">");
                foreach (TopSite tile in tiles)
                    Tile(body, tile);
                body.Append("</div>");
            }

            // Ignored sites are offered back all at once.
            if (ignored > 0)
            {
                // A plain link with restore=1 on the dashboard address; the count uses the
                // plural-aware N lookup, so one site and many sites read correctly.
                body.Append("<div class=\"actions\"><span class=\"note\">")
                    .Append(Enc(App.Locale.N("{count} sites are ignored.", ignored)))
                    .Append("</span><a class=\"act\" href=\"eldedor://dashboard/?restore=1\" title=\"")
                    .Append(Enc(App.Locale.T("Let every ignored site be suggested again")))
                    .Append("\">")
                    .Append(Enc(App.Locale.T("Show them again")))
                    .Append("</a></div>");
            }

            // The window title is the literal address, while the heading is translated.
            return Render("eldeDor://dashboard", App.Locale.T("Dashboard"), "dashboard", body.ToString());
        }

        /// <summary>
        /// One tile has three parts: a head with the icon and the pin/unpin and ignore links, a
        /// face that opens the site when its address is linkable, and a line of visit figures. A
        /// pinned tile gets an extra class for styling.
        /// </summary>
        private static void Tile(StringBuilder sb, TopSite tile)
        {
            // A blank or whitespace title falls back to the site, so a tile for a site with no
            // title shows the site in both the name and sub lines.
            string name = string.IsNullOrWhiteSpace(tile.Title) ? tile.Site : tile.Title;

            // The site's stored favicon, or its first letter where there is none.
            string? icon = FaviconStore.Current.DataUri(tile.Site);

            sb.Append("<div class=\"tile").Append(tile.Pinned ? " pinned" : "").Append("\">");

            sb.Append("<div class=\"head\">");
            // DataUri returning null means no stored icon, in which case the initial letter stands
            // in its place.
            if (icon is null)
                sb.Append("<span class=\"mark\">").Append(Enc(Initial(tile.Site))).Append("</span>");
            else
                sb.Append("<img class=\"mark icon\" alt=\"\" src=\"").Append(icon).Append("\">");
            sb.Append("<div class=\"acts\">");
            // Exactly one of Pin or Unpin is offered, chosen by the tile's current state, so each
            // link always flips it.
            if (tile.Pinned)
                Act(sb, "unpin", tile.Site, App.Locale.T("Unpin"), App.Locale.T("Let this tile move with the rest again"));
            else
                Act(sb, "pin", tile.Site, App.Locale.T("Pin"), App.Locale.T("Keep this tile where it is, whatever history does"));
            Act(sb, "ignore", tile.Site, App.Locale.T("Ignore"), App.Locale.T("Never suggest this site here. History keeps it"));
            sb.Append("</div></div>");

            // The whole face leads to the site.
            bool navigable = IsLinkable(tile.Url);
            // The same class is used whether the face is a link or a span, so the tile looks the
            // same; only a linkable address gets an href.
            string tag = navigable ? "a" : "span";
            sb.Append('<').Append(tag).Append(" class=\"face\"");
            if (navigable)
                sb.Append(" href=\"").Append(Enc(tile.Url)).Append('"');
            // The tooltip carries the full address even when the face is not clickable, so a
            // blocked scheme can still be read.
            sb.Append(" title=\"").Append(Enc(tile.Url)).Append("\">");
            sb.Append("<span class=\"name\">").Append(Enc(tile.Site)).Append("</span>");
            sb.Append("<span class=\"sub\">").Append(Enc(name)).Append("</span>");
            sb.Append("</").Append(tag).Append('>');

            // Counts returns plain text, so it is encoded here like any other value.
            sb.Append("<span class=\"meta\">").Append(Enc(Counts(tile))).Append("</span>");
            sb.Append("</div>");
        }

        /// <summary>
        /// The site is URL-escaped for the query string and then HTML-escaped for the attribute,
        /// two separate layers; a site "a&amp;b" becomes "a%26b", which the HTML encoding leaves as
        /// it is, giving ?pin=a%26b.
        /// </summary>
        private static void Act(StringBuilder sb, string action, string site, string label, string title)
        {
            sb.Append("<a class=\"act\" href=\"eldedor://dashboard/?")
                .Append(action).Append('=').Append(Enc(Uri.EscapeDataString(site)))
                .Append("\" title=\"").Append(Enc(title))
                .Append("\">").Append(Enc(label)).Append("</a>");
        }

        // Counts only exist where the site has been visited here; pinned and suggested tiles
        // say so rather than showing a "0 visits" that reads as bad news.
        private static string Counts(TopSite tile)
        {
            // A tile with no recorded visits, which the text labels pinned or suggested, gets a
            // word instead of figures; any visit count above zero takes the second line.
            if (tile.Visits == 0) return App.Locale.T(tile.Pinned ? "Pinned" : "Suggested");
            // The count drives the plural form and the when value is filled from Ago; for example
            // 12 visits last made 3 hours ago gives the template filled with 12 and "3 hr ago".
            return App.Locale.N("{count} visits · {when}", tile.Visits, ("when", Ago(tile.LastVisitUtc)));
        }

        // An empty site gets a question mark.
        private static string Initial(string site) =>
            site.Length == 0 ? "?" : site[..1].ToUpperInvariant();

        /// <summary>
        /// Three sections follow the credit note: component versions, data location and history
        /// size, then the keyboard shortcut table. Every value passes through Kv or Enc.
        /// </summary>
        internal static string About()
        {
            var sb = new StringBuilder();
            sb.Append("<p class=\"note\">")
                .Append(Enc(App.Locale.T("A simple browser by belrinix and ralvolix")))
                .Append("</p>");

            sb.Append("<h2>").Append(Enc(App.Locale.T("Version"))).Append("</h2><dl class=\"kv\">");
            Kv(sb, "eldeDor", AppInfo.Version);
            // The Chromium and CEF version strings come from CefSharp at run time, so the page
            // reports whatever runtime is actually loaded.
            Kv(sb, "Chromium", CefSharp.Cef.ChromiumVersion);
            Kv(sb, "CEF", CefSharp.Cef.CefVersion);
            Kv(sb, ".NET", Environment.Version.ToString());
            sb.Append("</dl>");

            sb.Append("<h2>").Append(Enc(App.Locale.T("Data"))).Append("</h2><dl class=\"kv\">");
            Kv(sb, App.Locale.T("Profile"), AppInfo.DataDir);
            // "N0" groups thousands in the current culture with no decimals; 12345 entries show as
            // "12,345" under an English culture.
            Kv(sb, App.Locale.T("History entries"), HistoryStore.Current.Count.ToString("N0"));
            sb.Append("</dl>");

            sb.Append("<h2>").Append(Enc(App.Locale.T("Shortcuts"))).Append("</h2><table><tbody>");
            // The key column is fixed text and the action column is translated; both are escaped
            // because some keys contain characters such as "+" and "/".
            foreach (var (key, action) in Shortcuts())
            {
                // nowrap keeps a combination like Ctrl+Shift+Tab on one line however narrow the
                // window.
                sb.Append("<tr><td style=\"white-space:nowrap\"><b>")
                    .Append(Enc(key))
                    .Append("</b></td><td>")
                    .Append(Enc(action))
                    .Append("</td></tr>");
            }
            sb.Append("</tbody></table>");

            return Render("eldeDor://about", App.Locale.T("About eldeDor"), "about", sb.ToString());
        }

        /// <summary>
        /// Display text only: these pairs label the shortcuts on the About page and are rebuilt per
        /// call so the descriptions follow the current language.
        /// </summary>
        private static (string Key, string Action)[] Shortcuts() =>
        [
            ("Ctrl+T", App.Locale.T("New tab")),
            ("Ctrl+W", App.Locale.T("Close tab")),
            ("Ctrl+Shift+T", App.Locale.T("Reopen last closed tab")),
            ("Ctrl+Tab", App.Locale.T("Next tab")),
            ("Ctrl+Shift+Tab", App.Locale.T("Previous tab")),
            ("Ctrl+1..8 / 9", App.Locale.T("Jump to tab / last tab")),
            ("Ctrl+N", App.Locale.T("New window")),
            ("Ctrl+Shift+N", App.Locale.T("New private window")),
            ("Ctrl+L", App.Locale.T("Focus address bar")),
            ("Ctrl+F", App.Locale.T("Find in page  (F3 / Shift+F3 next, previous)")),
            ("Ctrl+R", App.Locale.T("Reload  (Ctrl+Shift+R hard reload)")),
            ("Alt+Left/Right", App.Locale.T("Back / forward")),
            ("Alt+Home", App.Locale.T("Homepage")),
            ("Ctrl+H", App.Locale.T("History")),
            ("Ctrl+J", App.Locale.T("Downloads")),
            ("Ctrl+D", App.Locale.T("Bookmark this page")),
            ("Ctrl+Shift+O", App.Locale.T("Bookmarks")),
            ("Ctrl+Shift+B", App.Locale.T("Show or hide the bookmarks bar")),
            ("Ctrl+,", App.Locale.T("Settings")),
            ("Ctrl+ + / - / 0", App.Locale.T("Zoom in / out / reset")),
            ("Ctrl+Shift+I", App.Locale.T("DevTools  (also F12)")),
            ("F11", App.Locale.T("Full screen  (Esc or F11 to leave)")),
            ("Shift+F11", App.Locale.T("Borderless window  (Shift+F11 to leave)")),
            ("Esc", App.Locale.T("Stop loading")),
        ];

        /// <summary>
        /// The saved argument switches the footer note to a confirmation. The two confirm arguments
        /// open the warning panels under the certificate and archive rows. Everything editable sits
        /// in one GET form, so a save sends every field at once. The maintenance forms come after
        /// it as separate forms.
        /// </summary>
        internal static string Settings(bool saved, bool confirmArchive = false, bool confirmCertificates = false)
        {
            var s = Vault.Current.Settings;
            var sb = new StringBuilder();

            // Marked with the settings class, which is what AutoSaveScript looks for; GET means
            // the submitted values arrive as the query string of this same address.
            sb.Append("<form class=\"settings\" method=\"get\" action=\"eldedor://settings/\">");
            // Every submission of this form carries save=1, which the maintenance forms below do
            // not, so the two kinds of request can be told apart.
            sb.Append("<input type=\"hidden\" name=\"save\" value=\"1\">");

            sb.Append("<h2>").Append(Enc(App.Locale.T("General"))).Append("</h2><div class=\"grid\">");

            LanguageRow(sb, s.Language);

            Label(sb, "engine", App.Locale.T("Search engine"), App.Locale.T("Used for anything typed in the address bar that is not a URL."));
            sb.Append("<select id=\"engine\" name=\"engine\">");
            // Each option's value is the engine's template itself, selected only on an exact,
            // case-sensitive match with the stored template.
            foreach (var (label, url) in SearchEngines)
                sb.Append("<option value=\"").Append(Enc(url)).Append('"').Append(url == s.SearchTemplate ? " selected" : "").Append('>').Append(Enc(label)).Append("</option>");
            bool custom = SearchEngines.All(e => e.Template != s.SearchTemplate);
            sb.Append("<option value=\"custom\"").Append(custom ? " selected" : "").Append('>').Append(Enc(App.Locale.T("Custom"))).Append("</option>");
            sb.Append("</select>");

            // The field always shows the stored template, even when a listed engine is selected,
            // so switching to Custom starts from the current value.
            Field(sb, "template", App.Locale.T("Custom template"), s.SearchTemplate, App.Locale.T("Used when the engine above is Custom. {q} is replaced with the encoded query."));
            Field(sb, "homepage", App.Locale.T("Homepage"), s.Homepage, App.Locale.T("Where a new window starts: launching eldeDor, Ctrl+N, the tray's New Window, and Alt+Home."));
            Field(sb, "newtab", App.Locale.T("New tab page"), s.NewTabPage, App.Locale.T("Where a new tab starts: Ctrl+T and the + button."));
            // The limit is edited as free text; the hint fills {max} from AppSettings, and the
            // number is shown with ToString in the current culture.
            Field(sb, "maxhistory", App.Locale.T("History limit"), s.MaxHistory.ToString(), App.Locale.T("How many entries to keep, and how many the History page lists. Up to {max}; 0 keeps no history at all.", ("max", AppSettings.MaxHistoryLimit)));
            sb.Append("</div>");

            sb.Append("<h2>").Append(Enc(App.Locale.T("Colors"))).Append("</h2><div class=\"grid\">");
            // Each colour row names a fallback palette key, which is shown as chosen when the
            // stored value is not a known palette entry.
            Swatches(sb, "text", s.TextColor, "cyan", App.Locale.T("Text"), App.Locale.T("Anything meant to be read: the active tab, the address bar, menus."));
            Swatches(sb, "highlight", s.HighlightColor, "magenta", App.Locale.T("Highlight"), App.Locale.T("What is asking for attention: the active tab's outline, buttons, the update badge."));
            Swatches(sb, "passive", s.PassiveColor, "grey", App.Locale.T("Passive"), App.Locale.T("Present but not the point: background tabs, hints, the menu button's dots."));
            Swatches(sb, "field", s.FieldColor, "charcoal", App.Locale.T("Input"), App.Locale.T("Behind anything you type into: the address bar and its row, the find box, the suggestion list, and the boxes on this page. Text on it switches to black or white by itself where the picked ink would not read."));
            Swatches(sb, "border", s.BorderColor, "gunmetal", App.Locale.T("Border"), App.Locale.T("The frame around the window - the same two pixels you grab to resize it."));
            sb.Append("</div>");

            sb.Append("<h2>").Append(Enc(App.Locale.T("Options"))).Append("</h2><div class=\"checks\">");
            // An unchecked HTML checkbox sends nothing, so on a save a missing name is the only
            // sign a box was cleared; every box posts the value 1 when ticked.
            Check(sb, "restore", App.Locale.T("Reopen my tabs on startup"), s.RestoreSession, App.Locale.T("Restores the windows and tabs that were open when eldeDor last closed."));
            Check(sb, "askdownload", App.Locale.T("Ask where to save each download"), s.AskWhereToSaveDownloads, App.Locale.T("Otherwise downloads go straight to your Downloads folder."));
            Check(sb, "bookmarks", App.Locale.T("Show the bookmarks bar"), s.ShowBookmarksBar, App.Locale.T("A row of your bookmarks under the address bar. Ctrl+Shift+B toggles it too, and it appears by itself the first time you keep a page."));
            Check(sb, "location", App.Locale.T("Let sites ask for my location"), s.LocationEnabled, App.Locale.T("With this off no site can ask, whatever it was allowed before. Windows decides whether eldeDor may have a position at all: Settings > Privacy & security > Location."));
            // Called inside the settings form, so its Enable and Cancel buttons submit every
            // setting along with their own names.
            CertificateRow(sb, s.AllowInvalidCertificates, confirmCertificates);
            // Also inside the form: its reveal, delete and keep buttons submit the current
            // settings too.
            ArchiveRow(sb, s.ArchiveOldVersions, confirmArchive);
            sb.Append("</div>");

            // With Javascript there is nothing here to press: every field, checkbox and
            // swatch above submits the form the moment it changes, and the page reloads
            // itself at the same scroll (AutoSaveScript, below). The button remains for
            // the one case that cannot do that - a page opened with Javascript off.
            sb.Append("<div class=\"actions\">");
            // Exactly one note is shown: "Saved." after a save, otherwise the reminder that
            // changes apply on their own.
            sb.Append(saved ? "<span class=\"saved\">" + Enc(App.Locale.T("Saved.")) + "</span>" : "<span class=\"note\">" + Enc(App.Locale.T("Changes save as you make them.")) + "</span>");
            // Inside noscript, so the button exists only where scripts are off and the form would
            // otherwise have no way to submit.
            sb.Append("<noscript><button type=\"submit\">").Append(Enc(App.Locale.T("Save"))).Append("</button></noscript>");
            sb.Append("</div>");

            sb.Append("</form>");

            // Placed after the closing form tag, because the script looks the form up once when it
            // runs.
            sb.Append(AutoSaveScript);

            // Outside the settings form, so these buttons send only their own hidden field and not
            // the settings.
            sb.Append("<h2>").Append(Enc(App.Locale.T("Maintenance"))).Append("</h2><div class=\"grid\">");
            int locations = Vault.Current.LocationSiteCount;
            // Each row shows a live count next to its button, read from the stores on every
            // render.
            Action(sb, App.Locale.T("Site location answers"), App.Locale.T("Which sites have been allowed or blocked. Forgetting them makes each one ask again."), App.Locale.N("{count} sites", locations), "clearlocation", App.Locale.T("Forget"));
            Action(sb, App.Locale.T("Browsing history"), App.Locale.T("Everything eldeDor has recorded visiting. Clearing it cannot be undone."), App.Locale.N("{count} entries", HistoryStore.Current.Count), "clearhistory", App.Locale.T("Clear"));
            sb.Append("</div>");

            return Render("eldeDor://settings", App.Locale.T("Settings"), "settings", sb.ToString());
        }

        // One entry per language, shown by its listed name; a setting that matches none
        // of them shows English as selected.
        private static void LanguageRow(StringBuilder sb, string current)
        {
            Label(sb, "language", App.Locale.T("Language"),
                App.Locale.T("The language of eldeDor's own menus, buttons, messages and pages. It changes everywhere at once; the sites you visit are not translated."));
            // Compared case-insensitively, so a stored value differing only in case still selects
            // its listed entry; the listed spelling is then what the options are compared against,
            // with "English" used when nothing matches.
            var shown = Locale.Languages.FirstOrDefault(l => string.Equals(l.Name, current, StringComparison.OrdinalIgnoreCase))?.Name ?? "English";

            sb.Append("<select id=\"language\" name=\"language\">");
            // The option value is the language's Name, which is what gets saved; the visible text
            // comes from ListedName.
            foreach (var language in Locale.Languages)
                sb.Append("<option value=\"").Append(Enc(language.Name)).Append('"').Append(language.Name == shown ? " selected" : "")
                    .Append('>').Append(Enc(Locale.ListedName(language.Name))).Append("</option>");
            sb.Append("</select>");
        }

        // What a setting does goes in the label's tooltip.
        private static void Label(StringBuilder sb, string field, string label, string title)
        {
            // The for attribute ties the label to the control whose id is field; field names are
            // fixed strings in this class, so only the title and text are encoded.
            sb.Append("<label class=\"lbl\" for=\"").Append(field).Append("\" title=\"").Append(Enc(title)).Append("\">")
                .Append(Enc(label)).Append("</label>");
        }

        private static void Field(StringBuilder sb, string field, string label, string value, string title)
        {
            Label(sb, field, label, title);
            // id and name are the same, so the label's for attribute and the submitted query key
            // both use one string; the current value is encoded into the attribute.
            sb.Append("<input type=\"text\" id=\"").Append(field).Append("\" name=\"").Append(field).Append("\" value=\"").Append(Enc(value)).Append("\">");
        }

        /// <summary>
        /// The input sits inside its label, so clicking the text toggles the box without needing an
        /// id.
        /// </summary>
        private static void Check(StringBuilder sb, string field, string label, bool on, string title) =>
            sb.Append("<label class=\"check\" title=\"").Append(Enc(title)).Append("\"><input type=\"checkbox\" name=\"").Append(field).Append("\" value=\"1\"")
                .Append(on ? " checked" : "").Append("> ").Append(Enc(label)).Append("</label>");

        // A maintenance action in a form of its own: a hidden field names the action, so
        // submitting it does not also submit the settings above.
        private static void Action(StringBuilder sb, string label, string title, string count, string field, string button)
        {
            // A span rather than a label, because the row has no input a label could point at.
            sb.Append("<span class=\"lbl\" title=\"").Append(Enc(title)).Append("\">").Append(Enc(label)).Append("</span>");
            sb.Append("<form method=\"get\" action=\"eldedor://settings/\" class=\"row\">");
            // The hidden field's name is the action itself, with value 1, so the request says what
            // to do with nothing else attached.
            sb.Append("<input type=\"hidden\" name=\"").Append(field).Append("\" value=\"1\">");
            sb.Append("<span class=\"note\">").Append(Enc(count)).Append("</span>");
            // A plain submit with no name, so only the hidden field identifies the action.
            sb.Append("<button class=\"danger small\" type=\"submit\">").Append(Enc(button)).Append("</button>");
            sb.Append("</form>");
        }

        // Its own row rather than a Check: the box is only half of what this setting is,
        // and the warning below is what changes to match it.
        private static void CertificateRow(StringBuilder sb, bool enabled, bool confirm)
        {
            // The box follows the stored setting; the panel below appears only while a switch to
            // on is awaiting consent.
            Check(sb, "badcerts", App.Locale.T("Allow invalid certificates"),
                enabled, App.Locale.T("Lets a page load when its certificate fails - once you have said Proceed to that site, in that tab. Off unless you know exactly why you need it."));

            // The warning only shows while turning it on is being confirmed.
            if (!confirm || enabled) return;

            // Reached only when confirm is true and the setting is still off; once the setting is
            // on, the panel is no longer drawn even if confirm is passed.
            sb.Append("<div class=\"warn alarm\"><p><b>").Append(Enc(App.Locale.T("WARNING:"))).Append("</b> ")
                .Append(Enc(App.Locale.T("This disables certificate validation. eldeDor will confirm sites with broken or missing certificates. Anyone between you and the site can read or modify everything you send and receive, including passwords."))).Append("</p>");

            // data-nosave keeps AutoSaveScript from submitting when this box is ticked; the box is
            // sent only with a button press, and only when ticked.
            sb.Append("<label class=\"check risk\"><input type=\"checkbox\" name=\"certrisk\" value=\"1\" data-nosave> ")
                .Append(Enc(App.Locale.T("I understand the risk and accept responsibility for anything that happens while this is on."))).Append("</label>");

            // The button's value is whatever CertificateConsent.Issue returns for this render and
            // comes back as certaccept when pressed; it is rendered disabled, and the script
            // enables it once the risk box is ticked.
            sb.Append("<div class=\"row\"><button type=\"submit\" name=\"certaccept\" value=\"")
                .Append(Enc(CertificateConsent.Issue()))
                .Append("\" class=\"red small\" disabled>")
                .Append(Enc(App.Locale.T("Enable")))
                .Append("</button>");
            // Cancel sends certcancel=1 with the rest of the form and has no disabled state, so
            // backing out is always possible.
            sb.Append("<button type=\"submit\" name=\"certcancel\" value=\"1\" class=\"green small\">")
                .Append(Enc(App.Locale.T("Cancel"))).Append("</button></div></div>");
        }

        // Its own row, because it does something none of the other settings do: it has a
        // running total and a destructive button beside it.
        private static void ArchiveRow(StringBuilder sb, bool enabled, bool confirm)
        {
            // The count and total size are read once here and reused by both the tooltip and the
            // purge warning, so the two figures agree.
            var (count, bytes) = VersionArchive.Contents();

            // The "kept" figure says what the checkbox costs so far.
            string kept = count == 0
                ? App.Locale.T("Nothing is archived yet.")
                : App.Locale.N("{count} installers are kept ({size}).", count, ("size", VersionArchive.Describe(bytes)));

            sb.Append("<div class=\"row\">");
            // The kept sentence is filled into the tooltip through the {kept} placeholder, either
            // the nothing-archived text or the count and size.
            Check(sb, "archive", App.Locale.T("Archive previous versions"),
                enabled, App.Locale.T("Keeps a copy of every installer the updater downloads, around 175 MB apiece, instead of letting it delete each one as it is superseded or installed. {kept}", ("kept", kept)));

            // A named submit inside the settings form; pressing it sends revealarchive=1 together
            // with every setting.
            sb.Append("<button type=\"submit\" name=\"revealarchive\" value=\"1\" class=\"quiet small\">")
                .Append(Enc(App.Locale.T("Show archived versions"))).Append("</button></div>");

            // Without confirm, the row ends with the checkbox and the reveal button.
            if (!confirm) return;

            // The count and size here come from the same Contents call as the tooltip above.
            sb.Append("<div class=\"warn\"><span>")
                .Append(Enc(App.Locale.N("Delete the {count} archived installers ({size})? Only the current release is published, so they cannot be fetched again.",
                    count, ("size", VersionArchive.Describe(bytes)))))
                .Append("</span>");
            // Delete and Keep are both named submits, so the choice arrives as archivepurge=1 or
            // archivekeep=1 alongside the settings.
            sb.Append("<button type=\"submit\" name=\"archivepurge\" value=\"1\" class=\"danger small\">").Append(Enc(App.Locale.T("Delete"))).Append("</button>");
            sb.Append("<button type=\"submit\" name=\"archivekeep\" value=\"1\" class=\"quiet small\">").Append(Enc(App.Locale.T("Keep"))).Append("</button></div>");
        }

        // Radio buttons, each drawn in the colour it names, so the choice is visible
        // before it is made.
        private static void Swatches(StringBuilder sb, string field, string current, string fallback, string label, string title)
        {
            // The whole palette is offered for every colour row, in the palette's own order.
            var palette = Theme.Palette;
            // An unknown stored value is replaced by the row's fallback, so exactly one radio is
            // checked even after the palette changes.
            string selected = Theme.IsKnown(current) ? current : fallback;

            sb.Append("<span class=\"lbl\" title=\"").Append(Enc(title)).Append("\">").Append(Enc(label)).Append("</span>");
            sb.Append("<div class=\"swatches\">");

            foreach (var s in palette)
            {
                sb.Append("<label class=\"sw\" title=\"").Append(Enc(Theme.Name(s))).Append("\">");
                // All radios in a row share the field name, so the browser keeps one checked; the
                // palette key is the submitted value, matched case-insensitively.
                sb.Append("<input type=\"radio\" name=\"").Append(field).Append("\" value=\"").Append(Enc(s.Key)).Append('"')
                    .Append(string.Equals(s.Key, selected, StringComparison.OrdinalIgnoreCase) ? " checked" : "").Append('>');
                // The swatch's background is the colour itself, so the choice can be seen before
                // it is made.
                sb.Append("<i style=\"background:").Append(Theme.Hex(s.Color)).Append("\"></i>");
                sb.Append("</label>");
            }

            sb.Append("</div>");
        }

        /// <summary>
        /// Lists the most recent entries up to the configured limit, one table row each, with the
        /// visit count and a relative time.
        /// </summary>
        internal static string History()
        {
            // Uses the same limit the settings page edits, so the list and the stored history
            // follow one number.
            var entries = HistoryStore.Current.Recent(Vault.Current.Settings.MaxHistory);
            var sb = new StringBuilder();

            if (entries.Count == 0)
            {
                sb.Append("<p class=\"empty\">").Append(Enc(App.Locale.T("No history yet."))).Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>").Append(Enc(App.Locale.T("Page"))).Append("</th><th>").Append(Enc(App.Locale.T("Visits"))).Append("</th><th>").Append(Enc(App.Locale.T("Last visit"))).Append("</th></tr></thead><tbody>");

                foreach (var entry in entries)
                {
                    sb.Append("<tr><td>");

                    // A blank title falls back to the address so the row is never empty.
                    string title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title;

                    // Only an address with a linkable scheme becomes a link.
                    if (IsLinkable(entry.Url))
                        sb.Append("<a class=\"title\" href=\"")
                            .Append(Enc(entry.Url))
                            .Append("\">").Append(Enc(title)).Append("</a>");
                    else
                        sb.Append("<span class=\"title\">").Append(Enc(title)).Append("</span>");

                    // The address line is added only when a title exists; otherwise the title
                    // column already is the address.
                    if (!string.IsNullOrWhiteSpace(entry.Title))
                        sb.Append("<span class=\"url\">").Append(Enc(entry.Url)).Append("</span>");

                    // VisitCount is a number appended directly; only the relative time goes
                    // through Enc.
                    sb.Append("</td><td class=\"num\">").Append(entry.VisitCount)
                        .Append("</td><td class=\"when\">").Append(Enc(Ago(entry.LastVisitUtc)))
                        .Append("</td></tr>");
                }

                sb.Append("</tbody></table>");
            }

            return Render("eldeDor://history", App.Locale.T("History"), "history", sb.ToString());
        }

        /// <summary>
        /// The table lists recent downloads, with a clear link when any are finished and a
        /// self-refresh while any are running.
        /// </summary>
        internal static string Downloads()
        {
            var downloads = DownloadCenter.Recent();
            var sb = new StringBuilder();

            // Finished means every state other than Running, so stopped and failed rows count too;
            // five rows with two running give three finished.
            int running = downloads.Count(d => d.State == DownloadState.Running);
            int finished = downloads.Count - running;

            if (downloads.Count == 0)
            {
                sb.Append("<p class=\"empty\">")
                    .Append(Enc(App.Locale.T("Nothing here yet. Files you download are listed here while they arrive and after they land - eldeDor keeps the last 200.")))
                    .Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>").Append(Enc(App.Locale.T("File"))).Append("</th><th>").Append(Enc(App.Locale.T("Status"))).Append("</th><th>").Append(Enc(App.Locale.T("When"))).Append("</th><th></th></tr></thead><tbody>");
                // Each row is drawn by Download, which adds the progress bar, status and actions
                // for that state.
                foreach (var download in downloads) Download(sb, download);
                sb.Append("</tbody></table>");
            }

            // The clear link only appears when there is something it can remove.
            if (finished > 0)
            {
                sb.Append("<div class=\"actions\"><span class=\"note\">")
                    .Append(Enc(App.Locale.N("{count} finished downloads.", finished)))
                    .Append("</span><a class=\"act\" href=\"eldedor://downloads/?clear=1\" title=\"")
                    .Append(Enc(App.Locale.T("Empty the list. The files themselves are left alone")))
                    .Append("\">")
                    .Append(Enc(App.Locale.T("Clear finished")))
                    .Append("</a></div>");
            }

            // While a transfer is running, the page reloads itself about once a second and
            // puts the scroll back, which keeps the list roughly live.
            if (running > 0)
                sb.Append(RefreshScript);

            return Render("eldeDor://downloads", App.Locale.T("Downloads"), "downloads", sb.ToString());
        }

        private static void Download(StringBuilder sb, DownloadRecord d)
        {
            // A total of zero or less is treated as unknown size, which changes the bar and the
            // status wording below.
            bool total = d.TotalBytes > 0;

            // A finished file that is no longer where it was put.
            bool missing = d.State == DownloadState.Complete && (d.FullPath.Length == 0 || !File.Exists(d.FullPath));

            sb.Append("<tr><td>");
            sb.Append("<span class=\"title\">").Append(Enc(d.FileName)).Append("</span>");

            // It is a link only when the address has a linkable scheme (History, above).
            if (d.Url.Length > 0)
            {
                // Only an http, https or eldedor address becomes a link; the same text is shown
                // either way.
                if (IsLinkable(d.Url))
                    sb.Append("<a class=\"url\" href=\"").Append(Enc(d.Url)).Append("\">")
                        .Append(Enc(d.Url)).Append("</a>");
                else
                    sb.Append("<span class=\"url\">").Append(Enc(d.Url)).Append("</span>");
            }

            // Only a running transfer gets a progress bar.
            if (d.State == DownloadState.Running)
            {
                // Whole percent, clamped to 0..100; 30 MB received of 120 MB gives 25, and bytes
                // received beyond the total still give 100. Math.Max guards the division even
                // though the branch already requires a positive total.
                int percent = total ? (int)Math.Clamp(d.ReceivedBytes * 100L / Math.Max(1L, d.TotalBytes), 0L, 100L) : 0;
                // An unknown total gets the unknown class and no width, leaving its look to the
                // stylesheet.
                sb.Append("<div class=\"bar").Append(total ? "" : " unknown").Append("\"><i");
                if (total) sb.Append(" style=\"width:").Append(percent).Append("%\"");
                sb.Append("></i></div>");
            }

            // Status returns ready markup with its own escaping, so it is appended as is.
            sb.Append("</td><td>").Append(Status(d, total, missing));
            // A running transfer, or one with no end time recorded, is dated from its start;
            // others are dated from when they ended.
            sb.Append("</td><td class=\"when\">").Append(Enc(Ago(d.State == DownloadState.Running || d.EndedUtc == default ? d.StartedUtc : d.EndedUtc)));
            sb.Append("</td><td class=\"acts\">");

            // Each state gets its own actions: a running transfer can be stopped, a finished one
            // shown or forgotten, and anything else retried or forgotten.
            switch (d.State)
            {
                case DownloadState.Running:
                    DownloadAct(sb, "stop", d.Id, App.Locale.T("Stop"), App.Locale.T("Abandon this download"));
                    break;

                case DownloadState.Complete:
                    // Show is left out when the file has moved or been deleted, since there is
                    // nothing left to point at.
                    if (!missing)
                        DownloadAct(sb, "show", d.Id, App.Locale.T("Show"), App.Locale.T("Open the folder with this file picked out"));
                    DownloadAct(sb, "remove", d.Id, App.Locale.T("Remove"), App.Locale.T("Forget this row. The file stays where it is"));
                    break;

                default:
                    // Retry only where the address can be downloaded again.
                    if (UrlHelper.IsWebAddress(d.Url))
                        DownloadAct(sb, "retry", d.Id, App.Locale.T("Retry"), App.Locale.T("Fetch this file again from the start"));
                    DownloadAct(sb, "remove", d.Id, App.Locale.T("Remove"), App.Locale.T("Forget this row"));
                    break;
            }

            sb.Append("</td></tr>");
        }

        /// <summary>
        /// Returns an HTML fragment rather than plain text, because the complete and failed cases
        /// add styled spans; every translated piece is encoded here.
        /// </summary>
        private static string Status(DownloadRecord d, bool total, bool missing)
        {
            string got = VersionArchive.Describe(d.ReceivedBytes);
            // With no known total, the received bytes serve as the size, so a complete download of
            // unknown size still reports a figure.
            string all = VersionArchive.Describe(total ? d.TotalBytes : d.ReceivedBytes);

            switch (d.State)
            {
                case DownloadState.Running:
                    return total
                        ? Enc(App.Locale.T("Downloading · {got} of {all}", ("got", got), ("all", all)))
                        : Enc(App.Locale.T("Downloading · {got} so far", ("got", got)));

                case DownloadState.Complete:
                    // The missing note is added after the size as a muted span, so the row still
                    // says how large the file was.
                    return Enc(App.Locale.T("Complete · {size}", ("size", all)))
                           + (missing ? " <span class=\"note\">· " + Enc(App.Locale.T("the file is no longer there")) + "</span>" : "");

                case DownloadState.Stopped:
                    return Enc(total
                        ? App.Locale.T("Stopped · {got} of {all}", ("got", got), ("all", all))
                        : App.Locale.T("Stopped · {got}", ("got", got)));

                default:
                    // The failure reason, when present, is passed through
                    // DownloadCenter.ReasonText and encoded together with its separator.
                    return "<span class=\"bad\">" + Enc(App.Locale.T("Failed")) + "</span>"
                           + (string.IsNullOrWhiteSpace(d.Reason) ? "" : Enc(" · " + DownloadCenter.ReasonText(d.Reason)));
            }
        }

        /// <summary>
        /// Same two-layer escaping as the dashboard links: the id is URL-escaped for the query and
        /// then HTML-encoded for the attribute.
        /// </summary>
        private static void DownloadAct(StringBuilder sb, string action, string id, string label, string title)
        {
            sb.Append("<a class=\"act\" href=\"eldedor://downloads/?")
                .Append(action).Append('=').Append(Enc(Uri.EscapeDataString(id)))
                .Append("\" title=\"").Append(Enc(title))
                .Append("\">").Append(Enc(label)).Append("</a>");
        }

        /// <summary>
        /// The bookmark tree. <paramref name="confirmId"/> asks before removing a folder;
        /// otherwise <paramref name="editId"/> shows one node's editor, or
        /// <paramref name="newParentId"/> shows the editor that makes a folder.
        /// </summary>
        internal static string Bookmarks(string? editId, string? newParentId, string? confirmId)
        {
            // The tree is read once and used for the rows and both counts, so they match.
            var tree = BookmarkStore.Tree();
            var sb = new StringBuilder();

            // A pending removal is confirmed first; otherwise an editor opens where asked.
            BookmarkNode? folder;
            // A confirm id that does not resolve to a node fails this test and falls through to
            // the editor branch, so a stale removal request just shows the page or an editor.
            if (confirmId is { Length: > 0 } && (folder = BookmarkStore.Node(confirmId)) is not null)
                ConfirmRemoval(sb, folder);
            else
            {
                BookmarkNode? node;
                // Likewise, an unknown edit id falls through to the new-folder check. The new
                // parent id is not looked up here, and FolderOptions simply selects nothing when
                // it matches no folder.
                if (editId is { Length: > 0 } && (node = BookmarkStore.Node(editId)) is not null)
                    Editor(sb, node);
                else if (newParentId is { Length: > 0 })
                    NewFolder(sb, newParentId);
            }

            // Marked keeps the translated sentence escaped while placing the two bold key names
            // into it.
            if (tree.Children.Count == 0)
            {
                sb.Append("<p class=\"empty\">")
                    .Append(Marked(App.Locale.T("Nothing kept yet. {keep} bookmarks the page you are on and asks where to file it; {bar} shows the bookmarks bar."),
                        ("keep", "<b>Ctrl+D</b>"), ("bar", "<b>Ctrl+Shift+B</b>")))
                    .Append("</p>");
            }
            else
            {
                sb.Append("<ul class=\"tree\">");
                foreach (var node in tree.Children) BookmarkRow(sb, node);
                sb.Append("</ul>");
            }

            // Counted from the same tree the rows were drawn from.
            int marks = CountMarks(tree);
            // Counted after drawing, from the same tree; the folders part of the line is left out
            // when there are none.
            int folders = CountFolders(tree);
            sb.Append("<div class=\"actions\"><span class=\"note\">")
                .Append(Enc(App.Locale.N("{count} bookmarks", marks)))
                .Append(folders == 0 ? "" : " · " + Enc(App.Locale.N("{count} folders", folders)))
                .Append("</span>");
            // The top-level New folder link passes the root id as the parent.
            Bookmark(sb, "new", BookmarkStore.RootId, App.Locale.T("New folder"), App.Locale.T("Make a folder at the top level, on the bar itself"));
            sb.Append("</div>");

            return Render("eldeDor://bookmarks", App.Locale.T("Bookmarks"), "bookmarks", sb.ToString());
        }

        /// <summary>
        /// Draws one node and then, for a folder, its children in a nested list, recursing through
        /// the whole tree.
        /// </summary>
        private static void BookmarkRow(StringBuilder sb, BookmarkNode node)
        {
            sb.Append("<li class=\"").Append(node.IsFolder ? "folder" : "mark").Append("\"><div class=\"row\"><span class=\"what\">");

            if (node.IsFolder)
                sb.Append("<span class=\"title\">").Append(Enc(node.Title)).Append("</span>");
            else
            {
                // A bookmark with an unlinkable scheme is shown as plain text but keeps its
                // actions.
                if (IsLinkable(node.Url))
                    sb.Append("<a class=\"title\" href=\"").Append(Enc(node.Url)).Append("\">")
                        .Append(Enc(node.Title)).Append("</a>");
                else
                    sb.Append("<span class=\"title\">").Append(Enc(node.Title)).Append("</span>");
                sb.Append("<span class=\"url\">").Append(Enc(node.Url)).Append("</span>");
            }

            sb.Append("</span><span class=\"acts\">");

            // The arrows only appear where there is somewhere to move to.
            var (index, count) = BookmarkStore.PositionOf(node.Id);
            // Earlier is offered when the node is not first; an index of -1, meaning not found,
            // shows neither arrow.
            if (index > 0)
                Bookmark(sb, "up", node.Id, "↑", App.Locale.T("Move this one earlier"));
            // Later needs a valid index that is not last; with three siblings, index 2 gets only
            // the up arrow and index 0 only the down arrow.
            if (index >= 0 && index < count - 1)
                Bookmark(sb, "down", node.Id, "↓", App.Locale.T("Move this one later"));

            // Folders and bookmarks share the edit action but get different wording, since a
            // folder has no address to change.
            Bookmark(sb, "edit", node.Id, node.IsFolder ? App.Locale.T("Rename") : App.Locale.T("Edit"),
                node.IsFolder ? App.Locale.T("Rename this folder, or move it") : App.Locale.T("Change the name, the address, or where it is filed"));

            // A folder can have new folders made inside it.
            if (node.IsFolder)
                Bookmark(sb, "new", node.Id, App.Locale.T("New folder"), App.Locale.T("Make a folder inside this one"));

            Bookmark(sb, "remove", node.Id, App.Locale.T("Remove"),
                node.IsFolder ? App.Locale.T("Forget this folder and everything in it") : App.Locale.T("Forget this bookmark"));

            sb.Append("</span></div>");

            // An empty folder gets no nested list at all.
            if (node.IsFolder && node.Children.Count > 0)
            {
                sb.Append("<ul>");
                foreach (var child in node.Children) BookmarkRow(sb, child);
                sb.Append("</ul>");
            }

            sb.Append("</li>");
        }

        /// <summary>
        /// Every bookmark action is a link of the form ?action=id, escaped for the URL and then for
        /// HTML, like the dashboard and download links.
        /// </summary>
        private static void Bookmark(StringBuilder sb, string action, string id, string label, string title)
        {
            // Each action is a plain link carrying a single query.
            sb.Append("<a class=\"act\" href=\"eldedor://bookmarks/?")
                .Append(action).Append('=').Append(Enc(Uri.EscapeDataString(id)))
                .Append("\" title=\"").Append(Enc(title))
                .Append("\">").Append(Enc(label)).Append("</a>");
        }

        /// <summary>
        /// Submits save=1 with the node id, the name, the address for bookmarks only, and the
        /// chosen folder. The folder list starts at the node's current parent and leaves out the
        /// node itself.
        /// </summary>
        private static void Editor(StringBuilder sb, BookmarkNode node)
        {
            sb.Append("<form class=\"settings editor\" method=\"get\" action=\"eldedor://bookmarks/\">");
            sb.Append("<input type=\"hidden\" name=\"save\" value=\"1\">");
            sb.Append("<input type=\"hidden\" name=\"id\" value=\"").Append(Enc(node.Id)).Append("\">");

            sb.Append("<h2>").Append(Enc(node.IsFolder ? App.Locale.T("Folder") : App.Locale.T("Bookmark"))).Append("</h2><div class=\"grid\">");
            Field(sb, "name", App.Locale.T("Name"), node.Title, App.Locale.T("What this is called on the bar and in this list."));
            if (!node.IsFolder)
                Field(sb, "url", App.Locale.T("Address"), node.Url, App.Locale.T("Where it goes. Only addresses eldeDor can open are kept."));
            Label(sb, "folder", App.Locale.T("Folder"), App.Locale.T("Where it is filed. Moving a folder takes everything in it along."));
            // Excluding the node prevents it from being filed into itself or anything beneath it.
            FolderOptions(sb, BookmarkStore.ParentIdOf(node.Id), exclude: node.Id);
            sb.Append("</div>");

            sb.Append("<div class=\"actions\">");
            sb.Append("<button type=\"submit\">").Append(Enc(App.Locale.T("Save"))).Append("</button>");
            // Cancel is a link to the bare address, which drops the query and closes the editor
            // without submitting.
            sb.Append("<a class=\"act\" href=\"eldedor://bookmarks/\">").Append(Enc(App.Locale.T("Cancel"))).Append("</a>");
            sb.Append("</div></form>");
        }

        /// <summary>
        /// Sends create=1 with a name and a parent folder; the parent list starts at the folder
        /// whose New folder link was used.
        /// </summary>
        private static void NewFolder(StringBuilder sb, string parentId)
        {
            // Named for the default rather than left empty, so the folder can be kept
            // without typing a name.
            sb.Append("<form class=\"settings editor\" method=\"get\" action=\"eldedor://bookmarks/\">");
            sb.Append("<input type=\"hidden\" name=\"create\" value=\"1\">");

            sb.Append("<h2>").Append(Enc(App.Locale.T("New folder"))).Append("</h2><div class=\"grid\">");
            Field(sb, "name", App.Locale.T("Name"), App.Locale.T("New folder"), App.Locale.T("What this folder is called."));
            Label(sb, "folder", App.Locale.T("Inside"), App.Locale.T("Which folder it goes in. Bookmarks is the bar itself."));
            // Nothing is excluded, since a folder that does not exist yet has no subtree to
            // protect.
            FolderOptions(sb, parentId, exclude: null);
            sb.Append("</div>");

            sb.Append("<div class=\"actions\">");
            sb.Append("<button type=\"submit\">").Append(Enc(App.Locale.T("Create"))).Append("</button>");
            sb.Append("<a class=\"act\" href=\"eldedor://bookmarks/\">").Append(Enc(App.Locale.T("Cancel"))).Append("</a>");
            sb.Append("</div></form>");
        }

        // Indented by depth. Editing a folder omits it and everything inside it: filing a
        // folder into its own subtree would orphan it and its contents at once.
        private static void FolderOptions(StringBuilder sb, string selected, string? exclude)
        {
            // One option per folder in the order BookmarkStore.Folders yields them, each indented
            // by its depth.
            sb.Append("<select id=\"folder\" name=\"folder\">");

            // -1 means nothing is being skipped; otherwise it holds the depth of the excluded
            // folder.
            int excludedDepth = -1;
            foreach (var (id, label, depth) in BookmarkStore.Folders())
            {
                // Folders come parent-first, so once one is being passed over, everything
                // below it is skipped too, without another string comparison per row.
                if (excludedDepth >= 0)
                {
                    // A deeper row is inside the excluded folder; the first row at the same or a
                    // shallower depth ends the skip. With A(0), B(1), C(2), D(0) and A excluded, B
                    // and C are skipped and D resets.
                    if (depth > excludedDepth) continue;
                    excludedDepth = -1;
                }

                // Ordinal comparison, so ids must match exactly; the excluded folder itself is
                // never offered.
                if (exclude != null && string.Equals(id, exclude, StringComparison.Ordinal))
                {
                    excludedDepth = depth;
                    continue;
                }

                // Three non-breaking spaces per level, so depth 2 gets six; the indent is written
                // as markup and only the label is encoded.
                sb.Append("<option value=\"").Append(Enc(id)).Append('"')
                    .Append(string.Equals(id, selected, StringComparison.Ordinal) ? " selected" : "")
                    .Append('>').Append(string.Concat(Enumerable.Repeat("&nbsp;&nbsp;&nbsp;", depth)))
                    .Append(Enc(label)).Append("</option>");
            }

            sb.Append("</select>");
        }

        // Explicit, because removing a folder takes its subfolders and every bookmark
        // inside them too.
        private static void ConfirmRemoval(StringBuilder sb, BookmarkNode node)
        {
            // The figure quoted is whatever BookmarkStore.Weight reports for this node.
            int weight = BookmarkStore.Weight(node.Id);

            // The folder's name fills {name}, and the weight picks the plural form.
            sb.Append("<div class=\"warn\"><span>")
                .Append(Enc(App.Locale.N("{name} holds {count} bookmarks. Removing the folder removes them too.", weight, ("name", node.Title))))
                .Append("</span>");
            // Confirming is a plain link with purge and the escaped id.
            sb.Append("<a class=\"act\" href=\"eldedor://bookmarks/?purge=")
                .Append(Enc(Uri.EscapeDataString(node.Id)))
                .Append("\" title=\"").Append(Enc(App.Locale.T("Forget the folder and everything in it"))).Append("\">").Append(Enc(App.Locale.T("Remove them"))).Append("</a>");
            // Keep it returns to the bare bookmarks address, which closes the panel and changes
            // nothing.
            sb.Append("<a class=\"act\" href=\"eldedor://bookmarks/\" title=\"").Append(Enc(App.Locale.T("Leave it alone"))).Append("\">").Append(Enc(App.Locale.T("Keep it"))).Append("</a>");
            sb.Append("</div>");
        }

        // Built here, from the same tree the rows are, so a figure can never disagree
        // with what the page actually shows.
        private static int CountMarks(BookmarkNode node) =>
            node.Children.Sum(c => c.IsFolder ? CountMarks(c) : 1);

        /// <summary>
        /// Each folder counts as one plus every folder beneath it; a root holding folder A, which
        /// holds folder B and two bookmarks, gives 2 folders and 2 bookmarks.
        /// </summary>
        private static int CountFolders(BookmarkNode node) =>
            node.Children.Sum(c => c.IsFolder ? 1 + CountFolders(c) : 0);

        /// <summary>
        /// Shows the address and reason as given, each encoded by Kv, with a short hint about what
        /// to check.
        /// </summary>
        internal static string Error(string url, string reason)
        {
            var sb = new StringBuilder();
            sb.Append("<p>").Append(Enc(App.Locale.T("eldeDor could not open this page."))).Append("</p>");
            sb.Append("<dl class=\"kv\">");
            Kv(sb, App.Locale.T("Address"), url);
            Kv(sb, App.Locale.T("Reason"), reason);
            sb.Append("</dl>");
            sb.Append("<p class=\"note\">")
                .Append(Enc(App.Locale.T("Check the address, or your network connection, then reload with Ctrl+R.")))
                .Append("</p>");

            // The empty active id leaves every navigation entry as a link, since this page is not
            // one of them.
            return Render(App.Locale.T("Cannot open page"), App.Locale.T("Cannot open page"), "", sb.ToString());
        }

        // The translated text is escaped first; only the named {name} places are then
        // filled with the given markup.
        private static string Marked(string piece, params (string Name, string Value)[] values)
        {
            // HtmlEncode leaves braces alone, so the {name} placeholders survive encoding and are
            // replaced next; the values go in as given, so callers pass finished markup such as
            // "<b>Ctrl+D</b>".
            string s = Enc(piece);
            foreach (var (name, value) in values)
                s = s.Replace("{" + name + "}", value);
            return s;
        }

        private static bool IsLinkable(string url)
        {
            // Only an absolute address whose scheme is in LinkableSchemes qualifies; a relative
            // path or unparseable text fails TryCreate, and something like mailto:x parses but
            // fails the scheme check.
            return Uri.TryCreate(url, UriKind.Absolute, out var u) && LinkableSchemes.Contains(u.Scheme);
        }

        // What may be offered as a click-through; anything else (javascript:, data: ...)
        // is shown as plain text.
        private static readonly HashSet<string> LinkableSchemes = new(StringComparer.OrdinalIgnoreCase) { "http", "https", "eldedor" };

        /// <summary>
        /// The list order is the order of the dropdown. Each template holds {q}, and the settings
        /// page compares these templates exactly against the stored one to decide which engine is
        /// selected.
        /// </summary>
        internal static readonly (string Label, string Template)[] SearchEngines =
        [
            ("DuckDuckGo", "https://duckduckgo.com/?q={q}"),
            ("Google", "https://www.google.com/search?q={q}"),
            ("Bing", "https://www.bing.com/search?q={q}"),
            ("Startpage", "https://www.startpage.com/sp/search?query={q}"),
            ("Brave", "https://search.brave.com/search?q={q}"),
        ];

        private static void Kv(StringBuilder sb, string key, string value)
        {
            // Both key and value are encoded, so callers can pass raw paths, addresses or reasons.
            sb.Append("<dt>").Append(Enc(key)).Append("</dt><dd>").Append(Enc(value)).Append("</dd>");
        }

        /// <summary>
        /// Null becomes an empty string, so helpers can pass optional values without checking them
        /// first.
        /// </summary>
        private static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");

        private static string Ago(DateTime utc)
        {
            // A time in the future gives a negative span and so reads "just now".
            var span = DateTime.UtcNow - utc;
            if (span.TotalSeconds < 60) return App.Locale.T("just now");
            // Values are truncated, not rounded: 90 minutes misses the minutes test and gives 1
            // under the hours test, shown as "1 hr ago".
            if (span.TotalMinutes < 60) return App.Locale.N("{count} min ago", (int)span.TotalMinutes);
            if (span.TotalHours < 24) return App.Locale.N("{count} hr ago", (int)span.TotalHours);
            if (span.TotalDays < 7) return App.Locale.N("{count} d ago", (int)span.TotalDays);
            // From seven days on, the entry shows its local calendar date, so eight days back
            // shows that day's date in yyyy-MM-dd form.
            return utc.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }
}
