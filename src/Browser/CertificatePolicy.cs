using CefSharp;
using eldeDor.App;
using eldeDor.Storage;
using eldeDor.Ui;

namespace eldeDor.Browser;

// Certificate decisions live here and nowhere else.
//
// OnCertificateError is called on CEF's own thread, and its callback is
// valid only for the duration of the call. So the switch is checked here,
// where the settings are read: when it is off, the error is reported back
// unanswered and CEF fails the request.
//
// A site the user has not yet trusted for this tab also fails; the prompt
// is posted back to WinForms. Once the user clicks through it, the next
// error for that site is answered with Continue(true).
internal static class CertificatePolicy
{
    /// <summary>
    /// A single lock guards the trust table and both passed sets, since CEF threads and the UI
    /// thread reach them together.
    /// </summary>
    private static readonly object Gate = new();

    // ConditionalWeakTable keyed by tab: an entry lives exactly as long as
    // its tab and no longer, so a closed tab's exceptions go with it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BrowserTab, HashSet<string>> Trusted = new();

    // Sites whose certificate error was allowed, keyed by scheme + host,
    // lowercased. Only such a site may prompt again. Normal and private
    // windows keep separate records.
    private static readonly HashSet<string> Passed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ignore-case comparison also means a site that SiteOf did not lowercase still matches the
    /// same entry.
    /// </summary>
    private static readonly HashSet<string> PassedPrivate = new(StringComparer.OrdinalIgnoreCase);

    // True when the tab may proceed despite the failure.
    internal static bool Decide(BrowserTab tab, string requestUrl, CefErrorCode error, IRequestCallback callback)
    {
        // When the setting is off, the callback is never touched and CEF fails the request.
        if (!Vault.Current.Settings.AllowInvalidCertificates)
        {
            return false;
        }

        string? site = SiteOf(requestUrl);
        if (site is null)
        {
            return false;
        }

        if (!Trusts(tab, site))
        {
            Diagnostics.Step($"certificate: asking {error} {site}");
            // The prompt is posted and this request still fails; the site only loads on a later
            // error, after Trust has run.
            Ask(tab, requestUrl);
            return false;
        }

        Diagnostics.Step($"certificate: allowed {error} {site}");

        // Continue has to be called, not merely skipped. An undecided
        // exception holds every request to the host until answered, and a
        // page with subresources on the same origin would otherwise hang.
        try
        {
            using IRequestCallback c = callback;
            callback.Continue(true);
        }
        catch (ObjectDisposedException)
        {
            // The tab or its host is already gone. No decision is possible.
            return false;
        }
        // A navigation can invalidate the callback before it is answered,
        // which surfaces as a NullReferenceException from the wrapper.
        catch (NullReferenceException)
        {
            return false;
        }

        // A site is recorded only after Continue succeeded, so MustAsk asks again only for sites
        // that really got through.
        lock (Gate)
        {
            (tab.IsPrivate ? PassedPrivate : Passed).Add(site);
        }

        return true;
    }

    // Second chance for sites that were allowed before but are no longer
    // trusted by this tab: the user is asked again.
    internal static bool MustAsk(BrowserTab tab, string? url)
    {
        if (!Vault.Current.Settings.AllowInvalidCertificates)
        {
            return false;
        }

        string? site = SiteOf(url);
        if (site is null)
        {
            return false;
        }

        lock (Gate)
        {
            // A site that was never passed returns false, so an ordinary certificate failure does
            // not turn into a second prompt.
            if (!(tab.IsPrivate ? PassedPrivate : Passed).Contains(site))
            {
                return false;
            }
        }

        if (Trusts(tab, site))
        {
            return false;
        }

        Diagnostics.Step("certificate: asking again " + site);
        Ask(tab, url!);
        return true;
    }

    // Only ever from the prompt, and only on the user clicking through it.
    internal static void Trust(BrowserTab tab, string site)
    {
        lock (Gate)
        {
            Trusted.GetOrCreateValue(tab).Add(site);
        }
    }

    private static bool Trusts(BrowserTab tab, string site)
    {
        lock (Gate)
        {
            // A tab that never trusted anything has no entry, and TryGetValue returns false.
            return Trusted.TryGetValue(tab, out HashSet<string>? sites) && sites.Contains(site);
        }
    }

    private static void Ask(BrowserTab tab, string url)
    {
        // Host is checked again inside the lambda, because the tab can lose its host before the
        // post runs.
        tab.Host?.Post(() => tab.Host?.AskCertificate(tab, url));
    }

    // scheme://host[:port] — the granularity the exception and the site are
    // both keyed at.
    internal static string? SiteOf(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        return (uri.Scheme + "://" + uri.Authority).ToLowerInvariant();
    }

    internal static string? HostOf(string? url)
    {
        // Input without a host comes back unchanged, so the result can be the raw string or null.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0 ? uri.Host : url;
    }

    internal static void ForgetPrivate()
    {
        lock (Gate)
        {
            PassedPrivate.Clear();
        }
    }

    // Clears both layers of exception: what the user clicked through this
    // session, and what the runtime cached — a cached exception would keep
    // letting the site through on the next visit even after this reset.
    internal static void Revoke()
    {
        lock (Gate)
        {
            Trusted.Clear();
            Passed.Clear();
            PassedPrivate.Clear();
        }

        // The runtime's exceptions are cleared on CEF's UI thread; the local sets above are
        // already empty before that work runs.
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            using (IRequestContext global = Cef.GetGlobalRequestContext())
            {
                Clear(global);
            }

            IRequestContext? privateContext = PrivateSession.Current;
            if (privateContext is not null)
            {
                Clear(privateContext);
            }
        });
    }

    private static void Clear(IRequestContext? context)
    {
        if (context is null)
        {
            return;
        }

        Diagnostics.Step("certificate: revoking");
        try
        {
            context.ClearCertificateExceptions(new CefSharp.Callback.NoOpCompletionCallback());

            // A decision stays with an open connection until it is next
            // used. Closing them forces the next load to check again — so
            // after a revoke the warning comes back instead of vanishing.
            context.CloseAllConnections(new CefSharp.Callback.NoOpCompletionCallback());
        }
        catch (ObjectDisposedException)
        {
            // The private context may already be released by the time a
            // queued revoke runs.
        }
    }
}
