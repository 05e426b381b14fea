using eldeDor.Storage;

namespace eldeDor.App;

/// <summary>One download as the downloads page and the tab strip show it; kept in the downloads file.</summary>
internal sealed class DownloadRecord
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public long ReceivedBytes { get; set; }
    public long TotalBytes { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public DownloadState State { get; set; }
    /// <summary>Why a download failed, as English text that is translated when shown.</summary>
    public string? Reason { get; set; }
}

/// <summary>What the downloads file holds.</summary>
internal sealed class DownloadData
{
    public List<DownloadRecord> Entries { get; set; } = new();
}

/// <summary>The tab strip's download slot: what runs, what finished unseen, and the newest file's name.</summary>
internal readonly record struct DownloadStatus(int Running, int Done, int Failed, double Progress, bool ProgressKnown, string? Newest)
{
    internal bool Any => Running > 0 || Done > 0 || Failed > 0;
}

internal static partial class DownloadCenter
{
    /// <summary>Writes the records if something changed: a snapshot under Gate, the write outside it.</summary>
    private static void Flush()
    {
        DownloadData snapshot;
        lock (Gate)
        {
            if (!_dirty) return;
            _dirty = false;
            FlushTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            snapshot = new DownloadData { Entries = Records.Select(Copy).ToList() };
        }
        // Anything thrown here would leave the timer callback and end the process; a failed write
        // stays dirty for the next attempt instead.
        try { ProtectedJsonFile.Save(AppInfo.DownloadsPath, snapshot); }
        catch (Exception ex)
        {
            lock (Gate) _dirty = true;
            Diagnostics.Step("downloads not saved: " + ex.Message);
        }
    }
}
