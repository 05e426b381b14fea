using CefSharp;
using eldeDor.Browser;
using eldeDor.Storage;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace eldeDor.App;

/// <summary>
/// The browser's record of downloads. CefSharp reports download progress only to the handler
/// that began them, so this keeps the live callback beside each record and makes Stop reach
/// whichever download window happens to be open.
/// Locks are never held across CefSharp calls, which run on the browser UI thread.
/// </summary>
internal static partial class DownloadCenter
{
    private const int MaxEntries = 200;
    private const int FlushDelayMs = 1500;
    private const int RaiseIntervalMs = 250;

    private static readonly object Gate = new();
    private static readonly List<DownloadRecord> Records = new();

    /// <summary>Maps CefSharp download item ids to record ids.</summary>
    private static readonly Dictionary<int, string> ByCefId = new();

    /// <summary>Live callbacks, by record id, so Stop works from any window.</summary>
    private static readonly Dictionary<string, IDownloadItemCallback> Live = new();

    /// <summary>Finished records the user has not seen yet.</summary>
    private static readonly HashSet<string> Unseen = new();

    /// <summary>
    /// Stops requested while no callback held the transfer. It holds the user's intent until the
    /// item is seen again with a callback, so a stop pressed then still stops the download.
    /// </summary>
    private static readonly HashSet<string> StopWanted = new();

    /// <summary>
    /// Addresses whose next download the user asked to find a place for, from a Save link as action.
    /// They carry no id, so this is matched by address. Held only for a minute.
    /// </summary>
    private static readonly Dictionary<string, long> SaveAsWanted = new(StringComparer.Ordinal);

    private const int SaveAsWindowMs = 60_000;

    /// <summary>
    /// Item ids whose download was declined. Such a download is not recorded, and its transfer
    /// is cancelled whenever it is seen.
    /// </summary>
    private static readonly HashSet<int> Declined = new();

    /// <summary>Raised whenever the set of records changes.</summary>
    internal static event Action? Changed;

    private static readonly System.Threading.Timer FlushTimer;
    private static bool _dirty;
    private static long _lastRaise;

    static DownloadCenter()
    {
        foreach (var record in ProtectedJsonFile.Load<DownloadData>(AppInfo.DownloadsPath).Entries)
        {
            // Entries without an id or file name cannot be shown or addressed, so they are
            // dropped.
            if (string.IsNullOrWhiteSpace(record.Id) || string.IsNullOrWhiteSpace(record.FileName))
            {
                continue;
            }
            // A download still marked running has no callback after a restart: its transfer died.
            if (record.State == DownloadState.Running)
            {
                record.State = DownloadState.Failed;
                record.Reason = "Interrupted when eldeDor closed";
                // The real end time is unknown, so the start time stands in to keep ordering
                // stable.
                record.EndedUtc = record.StartedUtc;
            }
            Records.Add(record);
        }
        Trim();
        // Created after loading so MarkDirty, which tolerates a null timer, never fires during
        // startup. The timer stays idle until MarkDirty arms it.
        FlushTimer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Records progress for an item and keeps its callback so any window can stop the transfer.
    /// </summary>
    internal static void Observe(DownloadItem item, IDownloadItemCallback? callback, bool isPrivate)
    {
        // Private-window downloads are never recorded or persisted, but a declined one is still
        // cancelled below.
        if (item is null || !item.IsValid)
        {
            return;
        }
        bool raise = false;
        bool cancel = false;
        IDownloadItemCallback? stopNow = null;
        lock (Gate)
        {
            // A declined item is never recorded. Its transfer is cancelled every time it shows up
            // with a live callback, because CefSharp may report it again after the first cancel.
            if (Declined.Contains(item.Id))
            {
                if (callback is { IsDisposed: false })
                {
                    stopNow = callback;
                    cancel = true;
                }
            }
            else if (!isPrivate)
            {
                if (!ByCefId.TryGetValue(item.Id, out string? id))
                {
                    // The record id is independent of the CefSharp id, which is reused between
                    // sessions, so persisted records keep a stable id.
                    id = Guid.NewGuid().ToString("N");
                    ByCefId[item.Id] = id;
                    Records.Add(new DownloadRecord
                    {
                        Id = id,
                        Url = item.Url ?? "",
                        FileName = NameOf(item),
                        FullPath = item.FullPath ?? "",
                        StartedUtc = DateTime.UtcNow,
                        State = DownloadState.Running
                    });
                    Trim();
                    MarkDirty();
                    raise = true;
                }
                // A pending stop is used up only once a callback exists to carry it out. Without a
                // callback, the request stays in StopWanted.
                if (callback is not null && StopWanted.Remove(id))
                {
                    stopNow = callback;
                    cancel = true;
                }
                // ByCefId can still point at a record that Trim, Remove or ClearFinished has since
                // dropped. Keeping its callback would hold a transfer nobody can see.
                var record = Records.FirstOrDefault(r => r.Id == id);
                if (record is null)
                {
                    Live.Remove(id);
                }
                else
                {
                    if (callback is not null)
                    {
                        Live[id] = callback;
                    }
                    if (!string.IsNullOrWhiteSpace(item.FullPath))
                    {
                        record.FullPath = item.FullPath;
                        // The shown name follows the final path once CefSharp picks it, for
                        // example after a save-as dialog.
                        record.FileName = Path.GetFileName(item.FullPath);
                    }
                    record.ReceivedBytes = item.ReceivedBytes;
                    record.TotalBytes = item.TotalBytes;
                    var prior = record.State;
                    record.State = StateOf(item, out var reason);
                    if (record.State != prior)
                    {
                        raise = true;
                        // Leaving Running is final here. The callback and any pending stop are
                        // dropped, because this transfer will not report again.
                        if (record.State != DownloadState.Running)
                        {
                            record.EndedUtc = DateTime.UtcNow;
                            record.Reason = reason;
                            Live.Remove(id);
                            StopWanted.Remove(id);
                            // An outcome nobody watched is news; one the user acted upon is not.
                            if (record.State != DownloadState.Stopped)
                            {
                                Unseen.Add(id);
                            }
                        }
                        MarkDirty();
                    }
                    // The percentage moves far more often than records do; throttle the redraws.
                    if (!raise && Environment.TickCount64 - _lastRaise >= RaiseIntervalMs)
                    {
                        raise = true;
                    }
                    if (raise)
                    {
                        _lastRaise = Environment.TickCount64;
                    }
                }
            }
        }
        // Cef call made with the lock released.
        if (cancel && stopNow is not null && !stopNow.IsDisposed)
        {
            try
            {
                stopNow.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        if (raise)
        {
            Raise();
        }
    }

    internal static List<DownloadRecord> Recent()
    {
        lock (Gate)
        {
            return Records.OrderByDescending(Ordering).Select(Copy).ToList();
        }
    }

    internal static DownloadStatus Status()
    {
        lock (Gate)
        {
            int active = 0, done = 0, failed = 0;
            long received = 0, totalKnown = 0;
            bool sized = true;
            foreach (var record in Records)
            {
                if (record.State == DownloadState.Running)
                {
                    active++;
                    received += record.ReceivedBytes;
                    if (record.TotalBytes > 0)
                    {
                        totalKnown += record.TotalBytes;
                    }
                    else
                    {
                        sized = false;
                    }
                }
                else if (Unseen.Contains(record.Id))
                {
                    // Any unseen outcome other than Complete counts as failed. This includes
                    // Stopped records restored from disk.
                    if (record.State == DownloadState.Complete)
                    {
                        done++;
                    }
                    else
                    {
                        failed++;
                    }
                }
            }
            // While anything runs, the newest started download names the indicator. Otherwise the
            // most recently ended unseen outcome does.
            var latest = active > 0
                ? Records.Where(r => r.State == DownloadState.Running)
                    .OrderByDescending(r => r.StartedUtc).FirstOrDefault()
                : Records.Where(r => Unseen.Contains(r.Id))
                    .OrderByDescending(r => r.EndedUtc).FirstOrDefault();
            // The fraction is shown only when every running download knows its size. For example,
            // 50 of 100 and 25 of 100 bytes give 75/200 = 0.375. One unknown size gives 0 and an
            // indeterminate indicator.
            double fraction = sized && totalKnown > 0 ? Math.Clamp((double)received / totalKnown, 0, 1) : 0;
            return new DownloadStatus(active, done, failed, fraction, sized && totalKnown > 0, latest?.FileName);
        }
    }

    internal static void Stop(string id)
    {
        IDownloadItemCallback? callback;
        lock (Gate)
        {
            var record = Records.FirstOrDefault(r => r.Id == id);
            if (record is null || record.State != DownloadState.Running)
            {
                return;
            }
            if (!Live.TryGetValue(id, out callback) || callback.IsDisposed)
            {
                callback = null;
                // No live callback to stop now; remember the request so the item is stopped
                // when it is next seen with one.
                StopWanted.Add(id);
            }
        }
        if (callback is null)
        {
            return;
        }
        // Cancel must run on the CefSharp UI thread. IsDisposed is checked again there because the
        // item can be disposed before the task runs.
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            // Checked on the UI thread: the item could be disposed between here and the call.
            try
            {
                if (!callback.IsDisposed)
                {
                    callback.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>
    /// Takes the address of a finished download for another attempt, dropping the finished
    /// record so only the fresh download remains. Running downloads yield nothing: starting a
    /// second copy of one still in flight leaves two records racing one file.
    /// </summary>
    internal static string? TakeForRetry(string id)
    {
        string? url;
        lock (Gate)
        {
            var record = Records.FirstOrDefault(r => r.Id == id);
            // A missing or running record yields null, and the record is left untouched.
            if (record is null || record.State == DownloadState.Running)
            {
                return null;
            }
            // Only addresses that can be downloaded again are retried.
            if (!UrlHelper.IsWebAddress(record.Url))
            {
                return null;
            }
            url = record.Url;
            Records.Remove(record);
            Unseen.Remove(id);
            MarkDirty();
        }
        Raise();
        return url;
    }

    internal static void Remove(string id)
    {
        // Stop takes Gate itself and acts only on running records. It runs first, so a running
        // transfer is cancelled, or its stop remembered, before the record goes.
        Stop(id);
        lock (Gate)
        {
            var record = Records.FirstOrDefault(r => r.Id == id);
            if (record is null)
            {
                return;
            }
            Records.Remove(record);
            Unseen.Remove(id);
            Live.Remove(id);
            MarkDirty();
        }
        Raise();
    }

    internal static void ClearFinished()
    {
        lock (Gate)
        {
            var finished = Records.Where(r => r.State != DownloadState.Running).ToList();
            if (finished.Count == 0)
            {
                return;
            }
            foreach (var record in finished)
            {
                Records.Remove(record);
                Unseen.Remove(record.Id);
            }
            MarkDirty();
        }
        Raise();
    }

    internal static void Acknowledge()
    {
        lock (Gate)
        {
            if (Unseen.Count == 0)
            {
                return;
            }
            // The counts of done and failed downloads drop to zero, and the indicator reflects
            // that on Raise.
            Unseen.Clear();
        }
        Raise();
    }

    /// <summary>Marks the next download from this address to ask where it should be saved.</summary>
    internal static void WantSaveAs(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        var now = Environment.TickCount64;
        lock (Gate)
        {
            // Expired requests are pruned on every insert, which keeps the map from growing with
            // abandoned links.
            foreach (var stale in SaveAsWanted.Where(e => now - e.Value > SaveAsWindowMs).Select(e => e.Key).ToList())
            {
                SaveAsWanted.Remove(stale);
            }
            SaveAsWanted[url] = now;
        }
    }

    /// <summary>Takes a pending request matching either the given origin or its final location.</summary>
    internal static bool TakeSaveAs(string? originalUrl, string? url)
    {
        lock (Gate)
        {
            var now = Environment.TickCount64;
            // The original address is tried before the final one, so a request survives a
            // redirect. Both entries are matched ordinally.
            foreach (var candidate in new[] { originalUrl, url })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }
                if (SaveAsWanted.TryGetValue(candidate, out long at))
                {
                    // A request is removed even when expired, so each request is used at most
                    // once.
                    SaveAsWanted.Remove(candidate);
                    if (now - at <= SaveAsWindowMs)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    internal static void Decline(int cefId)
    {
        lock (Gate)
        {
            Declined.Add(cefId);
        }
    }

    /// <summary>
    /// Opens the folder of a download with it selected. Best effort: a file that was moved or
    /// deleted opens its folder instead, and shows nothing when the folder is gone too.
    /// </summary>
    internal static void Reveal(string id)
    {
        string? path;
        lock (Gate)
        {
            var record = Records.FirstOrDefault(r => r.Id == id);
            if (record is null || string.IsNullOrWhiteSpace(record.FullPath))
            {
                return;
            }
            path = record.FullPath;
        }
        try
        {
            // With the file present, Explorer opens its folder with the file selected. The path is
            // quoted so spaces survive. Without Explorer the folder is opened below.
            if (File.Exists(path) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = false
                };
                using (Process.Start(psi))
                {
                }
                return;
            }
            string? folder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return;
            }
            // Shell execution opens the folder in the default file manager.
            using (Process.Start(AppLinks.ShellOpen(folder)))
            {
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Whether there is anything worth a download indicator at all.</summary>
    internal static bool Any
    {
        get
        {
            lock (Gate)
            {
                return Records.Count > 0;
            }
        }
    }

    /// <summary>A stored interruption reason in the user's language.</summary>
    [return: NotNullIfNotNull(nameof(reason))]
    internal static string? ReasonText(string? reason) =>
        string.IsNullOrEmpty(reason) ? reason : Locale.T(reason);

    /// <summary>Writes outstanding changes now, as on shutdown.</summary>
    internal static void FlushNow() => Flush();

    /// <summary>
    /// Running downloads sort by start time and finished ones by end time. Records with no end time
    /// fall back to their start.
    /// </summary>
    private static DateTime Ordering(DownloadRecord record) =>
        record.State == DownloadState.Running ? record.StartedUtc : record.EndedUtc != default ? record.EndedUtc : record.StartedUtc;

    /// <summary>
    /// Copies let callers read records outside the lock without seeing them change underneath.
    /// </summary>
    private static DownloadRecord Copy(DownloadRecord r) => new()
    {
        Id = r.Id,
        Url = r.Url,
        FileName = r.FileName,
        FullPath = r.FullPath,
        ReceivedBytes = r.ReceivedBytes,
        TotalBytes = r.TotalBytes,
        StartedUtc = r.StartedUtc,
        EndedUtc = r.EndedUtc,
        State = r.State,
        Reason = r.Reason
    };

    private static DownloadState StateOf(DownloadItem item, out string? reason)
    {
        reason = null;
        // Completion is checked before cancellation and interruption, so an item with several
        // flags set counts as Complete.
        if (item.IsComplete)
        {
            return DownloadState.Complete;
        }
        if (item.IsCancelled)
        {
            return DownloadState.Stopped;
        }
        if (item.IsInterrupted)
        {
            reason = Describe(item.InterruptReason);
            return DownloadState.Failed;
        }
        return DownloadState.Running;
    }

    /// <summary>
    /// These English texts are stored and later passed through Locale.T in ReasonText, so they act
    /// as translation keys. Unlisted reasons store the enum name.
    /// </summary>
    private static string Describe(DownloadInterruptReason reason) => reason switch
    {
        DownloadInterruptReason.FileNoSpace => "The disk is full",
        DownloadInterruptReason.FileAccessDenied => "Access to the file was denied",
        DownloadInterruptReason.FileNameTooLong => "The file name is too long",
        DownloadInterruptReason.FileTooLarge => "The file is too large",
        DownloadInterruptReason.FileVirusInfected => "The file was reported as infected",
        DownloadInterruptReason.FileBlocked => "The file was blocked",
        DownloadInterruptReason.FileTransientError => "A temporary file error",
        DownloadInterruptReason.FileFailed => "The file could not be written",
        DownloadInterruptReason.NetworkTimeout => "The connection timed out",
        DownloadInterruptReason.NetworkDisconnected => "The connection was lost",
        DownloadInterruptReason.NetworkServerDown => "The server stopped responding",
        DownloadInterruptReason.NetworkInvalidRequest => "The request was rejected",
        DownloadInterruptReason.NetworkFailed => "The connection failed",
        DownloadInterruptReason.ServerFailed => "The server reported an error",
        DownloadInterruptReason.ServerNoRange => "The server cannot resume this file",
        DownloadInterruptReason.ServerBadContent => "The file is no longer there",
        DownloadInterruptReason.ServerUnauthorized => "The server needs authorization",
        DownloadInterruptReason.ServerCertProblem => "The server's certificate was refused",
        DownloadInterruptReason.ServerForbidden => "The server refused the request",
        DownloadInterruptReason.ServerUnreachable => "The server could not be reached",
        DownloadInterruptReason.UserShutdown => "eldeDor closed",
        DownloadInterruptReason.Crash => "eldeDor stopped unexpectedly",
        _ => reason.ToString()
    };

    private static string NameOf(DownloadItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.FullPath))
        {
            return Path.GetFileName(item.FullPath);
        }
        if (!string.IsNullOrWhiteSpace(item.SuggestedFileName))
        {
            return item.SuggestedFileName;
        }
        if (Uri.TryCreate(item.Url, UriKind.Absolute, out var uri))
        {
            // The last path segment is unescaped, so "my%20file.zip" shows as "my file.zip".
            var leaf = uri.Segments.LastOrDefault()?.Trim('/');
            if (!string.IsNullOrWhiteSpace(leaf))
            {
                return Uri.UnescapeDataString(leaf);
            }
        }
        // When no name can be derived, a localized generic name is used.
        return Locale.T("download");
    }

    private static void Trim()
    {
        // The oldest settled records go first; running ones are never discarded.
        while (Records.Count > MaxEntries)
        {
            // Records keeps insertion order, so the first settled record is the oldest added. If
            // every record is running, the list may stay above MaxEntries.
            var oldest = Records.FirstOrDefault(r => r.State != DownloadState.Running);
            if (oldest is null)
            {
                return;
            }
            Records.Remove(oldest);
            Unseen.Remove(oldest.Id);
        }
    }

    private static void MarkDirty()
    {
        _dirty = true;
        // Each change pushes the write back by FlushDelayMs, so a burst of progress saves once,
        // 1.5 s after the last change.
        FlushTimer?.Change(FlushDelayMs, Timeout.Infinite);
    }

    private static void Raise()
    {
        try
        {
            // An exception from a subscriber is swallowed so it cannot break download reporting or
            // the caller's state change.
            Changed?.Invoke();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Finds the user's Downloads folder, which the framework does not name.</summary>
internal static class KnownFolders
{
    /// <summary>FOLDERID_Downloads.</summary>
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags,
        IntPtr hToken, out IntPtr ppszPath);

    /// <summary>The user's Downloads folder.</summary>
    /// <returns>The folder, or null when it cannot be found.</returns>
    internal static string? Downloads()
    {
        IntPtr raw = IntPtr.Zero;
        try
        {
            // A non-zero HRESULT means the folder is unknown or unavailable.
            if (SHGetKnownFolderPath(DownloadsFolder, 0, IntPtr.Zero, out raw) != 0)
            {
                return null;
            }
            string? path = Marshal.PtrToStringUni(raw);
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            // The shell allocates the string with CoTaskMem, and it is freed in every case,
            // including failure.
            if (raw != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(raw);
            }
        }
    }
}
