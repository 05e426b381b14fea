using eldeDor.App;
using eldeDor.InternalPages;
using eldeDor.Storage;

namespace eldeDor.Browser;

// Turns the single address-bar field into either a navigable URL or a
// search query. Pure logic — no CEF or WinForms dependency — so it is easy
// to reason about and test in isolation from the browser shell.
internal static class UrlHelper
{
    private static readonly HashSet<string> BlockedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "javascript",
        "data",
        "file",
        "vbscript",
        "blob",
    };

    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http",
        "https",
        "eldedor",
        "about",
        "view-source",
    };

    // An absolute http or https address.
    internal static bool IsWebAddress(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    // Whether a link from this page may be opened.
    //
    // Internal pages may link to each other, but a remote page is not
    // allowed to open a eldedor:// URL and thereby reach internal pages
    // the user never asked to visit.
    internal static bool IsOpenableFrom(string? url, string? fromUrl)
    {
        // If fromUrl is null or external, an internal target is refused.
        return IsWebAddress(url)
            || (InternalPageRouter.IsInternal(url) && InternalPageRouter.IsInternal(fromUrl));
    }

    // An http(s) address as it is, or an existing local document of an
    // allowed type as a file:// URL; null for everything else.
    internal static string? HandOver(string? input)
    {
        string value = (input ?? "").Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // An http(s) address is returned as it was typed, untrimmed of nothing further, without
        // any file checks.
        if (IsWebAddress(value))
        {
            return value;
        }

        string path;
        try
        {
            // The scheme parser accepts both "file:reports/q3.html" and
            // "file:///reports/q3.html". A relative path must not be
            // resolved against the working directory.
            if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? explicitFile) || !explicitFile.IsFile)
                {
                    return null;
                }

                path = explicitFile.LocalPath;
            }
            else
            {
                // A relative path such as "reports\q3.html" is refused rather than resolved
                // against the current directory.
                if (!Path.IsPathFullyQualified(value))
                {
                    return null;
                }

                path = Path.GetFullPath(value);
            }
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // Only browser documents are handed over; scripts and programs
        // never are.
        if (!HandOverFileTypes.Contains(Path.GetExtension(path)))
        {
            return null;
        }
        if (!File.Exists(path))
        {
            return null;
        }

        return new Uri(path).AbsoluteUri;
    }

    // Local document types that may be handed over as file:// URLs.
    private static readonly HashSet<string> HandOverFileTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".htm", ".html", ".mhtml",
    };

    // Only absolute URLs of an allowed scheme may be bookmarked; blank input
    // and blocked schemes never.
    internal static bool IsBookmarkable(string? url)
    {
        // The blocked-scheme check runs on the raw text first, before Uri parsing gets a chance to
        // normalize it.
        if (string.IsNullOrWhiteSpace(url) || IsBlockedScheme(url))
        {
            return false;
        }

        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)
            && AllowedSchemes.Contains(uri.Scheme);
    }

    // Blank placeholders carry nothing worth opening elsewhere.
    internal static bool IsBlank(string? url)
    {
        return string.IsNullOrWhiteSpace(url)
            || url.Trim().Equals("about:blank", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsUrl(string? input)
    {
        string value = (input ?? "").Trim();
        if (value.Length == 0)
        {
            return false;
        }

        // Spaces disqualify a URL but make a perfectly good search query.
        if (value.Contains(' '))
        {
            return false;
        }

        // An explicit scheme is a URL only when it is one we actually
        // support. Anything else — javascript:, data:, file://, ftp:, an
        // unknown scheme — must not quietly become a web search, because
        // typing one and getting a search result page is confusing and
        // gives the user no way to tell something is wrong.
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? absolute) && !string.IsNullOrEmpty(absolute.Scheme))
        {
            return AllowedSchemes.Contains(absolute.Scheme);
        }

        // Bare domains like "cancer.gov" — no scheme, so treat a dot inside
        // the whole input as the signal rather than requiring scheme://host.
        if (!value.Contains('.'))
        {
            return false;
        }

        // Reject things like "1.5" or a trailing dot — what follows the last
        // dot must be a top-level domain of at least two letters.
        int lastDot = value.LastIndexOf('.');
        if (lastDot == value.Length - 1)
        {
            return false;
        }

        // For "example.com/a.b", the last dot lies inside the path, so "b" fails the two-letter
        // rule and the input goes to search.
        string afterDot = value[(lastDot + 1)..].Split('/', '?', '#')[0];
        if (afterDot.Length < 2 || !afterDot.All(char.IsLetter))
        {
            return false;
        }

        // Confirms the whole thing parses once a scheme is assumed.
        return Uri.TryCreate("https://" + value, UriKind.Absolute, out _);
    }

    internal static bool IsBlockedScheme(string? input)
    {
        string value = (input ?? "").Trim();
        int colon = value.IndexOf(':');
        // A colon at index 0 or no colon at all means there is no scheme to check.
        if (colon <= 0)
        {
            return false;
        }

        return BlockedSchemes.Contains(value[..colon]);
    }

    internal static string NormalizeToUrl(string input)
    {
        string value = (input ?? "").Trim();

        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? absolute) && !string.IsNullOrEmpty(absolute.Scheme))
        {
            return value;
        }

        return "https://" + value;
    }

    internal static string SearchUrl(string query)
    {
        string template = Vault.Current.Settings.SearchTemplate;
        // A template missing "{q}" would throw the query away, so the built-in default is used
        // instead.
        if (string.IsNullOrWhiteSpace(template) || !template.Contains("{q}"))
        {
            template = "https://duckduckgo.com/?q={q}";
        }

        // The query is escaped, so "a&b c" becomes "a%26b%20c" in the template.
        return template.Replace("{q}", Uri.EscapeDataString(query.Trim()));
    }

    // Returns the URL to navigate to, or null when the input should be
    // blocked outright (dangerous scheme) rather than turned into a search.
    internal static string? Resolve(string? input)
    {
        string value = (input ?? "").Trim();
        if (value.Length == 0)
        {
            return "about:blank";
        }

        // Blocking comes before the URL test, so "javascript:..." is never turned into a search.
        if (IsBlockedScheme(value))
        {
            return null;
        }

        if (!IsUrl(value))
        {
            return SearchUrl(value);
        }

        return NormalizeToUrl(value);
    }

    // Scheme plus host — scheme://host[:port] — the key every site
    // permission is stored under, with default ports left out so
    // https://example.com and https://example.com:443 share one row.
    // Lowercase because URL hosts are case-insensitive. Null for
    // non-absolute input.
    internal static string? Origin(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        if (string.IsNullOrEmpty(uri.Host))
        {
            // URIs without a host have no origin to key on.
            return null;
        }

        string origin = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant();
        return uri.IsDefaultPort ? origin : $"{origin}:{uri.Port}";
    }

    // Short display form for a tab header — host only, "www." stripped,
    // since the full URL is already shown in the address bar.
    internal static string HostLabel(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Locale.T("New Tab");
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            // Internal pages keep their scheme so they stay recognizable.
            if (uri.Scheme.Equals("eldedor", StringComparison.OrdinalIgnoreCase))
            {
                return "eldeDor://" + uri.Host;
            }

            if (!string.IsNullOrEmpty(uri.Host))
            {
                return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    ? uri.Host[4..]
                    : uri.Host;
            }
        }

        // Input that does not parse, or has no host, is shown exactly as given.
        return url;
    }
}
