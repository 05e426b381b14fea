using System.Diagnostics;
using eldeDor.Storage;

namespace eldeDor.App;

/// <summary>Keeps the installer of every version we install, so a version can always be installed again.</summary>
internal static class VersionArchive
{
    /// <summary>Where the archived installers live.</summary>
    internal static string Directory { get; } = Path.Combine(AppInfo.LocalDataDir, "archive");

    /// <summary>Whether kept installers are asked for.</summary>
    /// <remarks>Tied to Storage.VaultSettings.ArchiveOldVersions.</remarks>
    internal static bool Enabled => Vault.Current.Settings.ArchiveOldVersions;

    /// <summary>Keeps the installer that was just about to install.</summary>
    /// <remarks>
    /// Copies rather than moves. If the installation then fails, the download is the only copy there is, and updating to try again
    /// should not mean downloading it again. And copying means a failure to archive costs nothing: the install goes ahead regardless.
    /// A version we already hold is left alone, because the same installer can arrive more than once and the copy that is there is good.
    /// </remarks>
    internal static void Capture(string setupPath)
    {
        // Nothing is kept while archiving is off, and a blank path has no file to copy.
        if (!Enabled || string.IsNullOrWhiteSpace(setupPath)) return;
        try
        {
            if (!File.Exists(setupPath)) return;
            System.IO.Directory.CreateDirectory(Directory);
            string saved = Path.Combine(Directory, Path.GetFileName(setupPath));
            FileInfo already = new(saved), download = new(setupPath);
            // Same name and same length counts as already held. A different length is replaced,
            // because the copy below overwrites.
            if (already.Exists && already.Length == download.Length) return;
            // A failure here is swallowed so the install still goes ahead.
            File.Copy(setupPath, saved, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>How much is being kept, for the settings page.</summary>
    internal static (int Count, long Bytes) Contents()
    {
        try
        {
            // No folder yet means nothing is kept, which is reported as zero rather than as an
            // error.
            if (!System.IO.Directory.Exists(Directory)) return (0, 0L);
            // Only installers are counted, so other files in the folder take no part in the total.
            FileInfo[] files = new DirectoryInfo(Directory).GetFiles("*.exe");
            return (files.Length, files.Sum(f => f.Length));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (0, 0L); }
    }

    /// <summary>Removes everything that is kept.</summary>
    internal static void Purge()
    {
        try
        {
            if (!System.IO.Directory.Exists(Directory)) return;
            foreach (FileInfo f in new DirectoryInfo(Directory).GetFiles("*.exe"))
            {
                // Each delete is tried on its own, so one locked installer does not stop the rest
                // from going.
                try { f.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Opens the kept installers in the file manager, so a version can be put back by hand.</summary>
    internal static void Reveal()
    {
        try
        {
            // The folder is created first so there is always something for the file manager to
            // open, even before anything has been kept.
            System.IO.Directory.CreateDirectory(Directory);
            using Process? p = Process.Start(eldeDor.Browser.AppLinks.ShellOpen(Directory));
        }
        catch (Exception) { }
    }

    /// <summary>A size, scaled the way a person reads one.</summary>
    /// <remarks>
    /// A single "MB" reads badly once there are several versions or the number is a gigabyte, so the unit is chosen by size.
    /// </remarks>
    internal static string Describe(long bytes)
    {
        const long KB = 1024, MB = 1024 * KB, GB = 1024 * MB;
        // For example, 1610612736 bytes reads "1.5 GB", and 5242880 bytes reads "5 MB".
        if (bytes >= GB) return Locale.T("{size} GB", ("size", ((double)bytes / GB).ToString("0.#")));
        else if (bytes >= MB) return Locale.T("{size} MB", ("size", ((double)bytes / MB).ToString("0")));
        else return Locale.T("{size} KB", ("size", Math.Max(1, bytes / KB).ToString()));
    }
}
