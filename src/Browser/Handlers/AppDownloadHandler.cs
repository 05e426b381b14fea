/*
 * Takes every download CEF starts and decides where it is saved before it begins. OnBeforeDownload
 * cleans the suggested name and makes it unique in the Downloads folder. It either answers at once
 * or lets the tab's host show a save dialog, and each path ends in Answer. Answer continues or
 * declines the download on CEF's UI thread. Progress updates are then passed to DownloadCenter,
 * together with whether the tab is private.
 */
using System;
using System.IO;
using CefSharp;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// Every download is handed to the DownloadCenter.
//
// Where it goes: straight into the Downloads folder. A dialog asks first only if the entry was
// "Download link as" or the settings ask for a dialog every time.
internal sealed class AppDownloadHandler : IDownloadHandler
{
    private readonly BrowserTab _tab;

    internal AppDownloadHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
    {
        // Every download is allowed to start; where it goes is settled in OnBeforeDownload.
        return true;
    }

    public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem item, IBeforeDownloadCallback callback)
    {
        // Without a live callback, the download can't be answered, so nothing is done.
        if (callback == null || callback.IsDisposed) return false;

        App.Diagnostics.Step("download: before");

        var name = SafeFileName(item.SuggestedFileName);
        var suggestion = MakeUnique(Path.Combine(DownloadsDir(), name));
        // TakeSaveAs is evaluated first, so the "Download link as" mark is used up even when the
        // settings would ask anyway. Both the original and the final URL are passed in.
        var ask = App.DownloadCenter.TakeSaveAs(item.OriginalUrl, item.Url)
                  || Storage.Vault.Current.Settings.AskWhereToSaveDownloads;

        App.Diagnostics.Step($"download: target {suggestion}, ask {ask}");
        if (!ask)
        {
            Answer(callback, suggestion, item.Id);
            return true;
        }

        // Only the id is kept for the dialog's answer, which can arrive later.
        var id = item.Id;
        var asked = _tab.Host?.AskSaveAs(suggestion, chosen =>
        {
            App.Diagnostics.Step("download: dialog answered " + (chosen == null ? "<cancelled>" : chosen));
            Answer(callback, chosen, id);
        });

        App.Diagnostics.Step($"download: dialog posted {asked}");
        // asked is null without a host and false when the dialog could not be shown; in both cases
        // the suggested path is used without asking.
        if (asked != true)
            Answer(callback, suggestion, id);

        return true;
    }

    private static void Answer(IBeforeDownloadCallback callback, string? path, int id)
    {
        // An empty or missing path, such as a cancelled dialog, declines the download in
        // DownloadCenter and continues with an empty path.
        var declined = string.IsNullOrWhiteSpace(path);
        App.Diagnostics.Step($"download: answering, declined {declined}");
        if (declined)
            App.DownloadCenter.Decline(id);

        // The callback is answered on CEF's UI thread.
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            try
            {
                // The callback is disposed after use; ObjectDisposedException covers one disposed
                // between the check and Continue.
                using (callback)
                    if (!callback.IsDisposed)
                        callback.Continue(declined ? string.Empty : path!, showDialog: false);
                App.Diagnostics.Step("download: continued");
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem item, IDownloadItemCallback callback)
    {
        App.Diagnostics.Step($"download: update {item.Id} got {item.ReceivedBytes} of {item.TotalBytes}");
        App.DownloadCenter.Observe(item, callback, _tab.IsPrivate);
        App.Diagnostics.Step($"download: update {item.Id} handled");
    }

    private static string DownloadsDir()
    {
        // If no known Downloads folder is found, the user profile's Downloads folder is used.
        // CreateDirectory does nothing if the folder already exists.
        var dir = App.KnownFolders.Downloads()
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string SafeFileName(string? suggested)
    {
        // Any directory part is dropped, e.g. "reports/q1.pdf" becomes "q1.pdf". A name that
        // cleans to nothing becomes the localized "download", and if that also cleans to nothing,
        // the literal "download" is used.
        var name = Clean(Path.GetFileName(suggested ?? ""));
        if (name.Length > 0)
            return name;

        name = Clean(Locale.T("download"));
        return name.Length > 0 ? name : "download";
    }

    private static string Clean(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // Invalid characters become '_', then spaces and dots are trimmed from both ends, so "
        // .hidden. " becomes "hidden" and "  ..  " becomes empty.
        return name.Trim().Trim('.');
    }

    private static string MakeUnique(string path)
    {
        if (!File.Exists(path))
            return path;

        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // If "report.pdf" exists, the next free name from "report (1).pdf" up to "report
        // (9999).pdf" is used. If all of those exist, the original path comes back unchanged.
        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }

        return path;
    }
}
