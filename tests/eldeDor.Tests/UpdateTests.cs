using System.Diagnostics;
using eldeDor.App;
using eldeDor.Headless;
using eldeDor.Storage;

namespace eldeDor.Tests;

/// <summary>The update jobs through UpdateChecker and UpdatePrompt, with the updater stand-in in stubs/psyUpdate.</summary>
public sealed class UpdateTests : IDisposable
{
    private static readonly string Updater = Path.Combine(PasswordMapServer.RepoRoot, "stubs", "psyUpdate", "bin", "Debug", "net48", "psyUpdate.exe");
    private static readonly string Feed = Path.Combine(TestProfile.Root, "feed");
    private static readonly string Marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "psyUpdate", "staged", "eldeDor.json");

    public UpdateTests()
    {
        Directory.CreateDirectory(Feed);
        File.WriteAllBytes(Path.Combine(Feed, "eldeDor_Setup.exe"), [1, 2, 3, 4, 5]);
        Environment.SetEnvironmentVariable("PSYUPDATE_FEED", Feed);
        Environment.SetEnvironmentVariable("ELDEDOR_UPDATER", Updater);
        File.Delete(Marker);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ELDEDOR_UPDATER", null);
        File.Delete(Marker);
    }

    private static void Manifest(string version, string exe = "eldeDor.exe", bool declined = false) =>
        File.WriteAllText(Path.Combine(Feed, "eldeDor.json"),
            $"{{\"version\":\"{version}\",\"setup\":\"eldeDor_Setup.exe\",\"exe\":\"{exe}\",\"declined\":{(declined ? "true" : "false")}}}");

    [Fact]
    public async Task ACheckFindsNothingNewStagesARelease()
    {
        Manifest(AppInfo.Version);
        Assert.Equal(UpdateCheckOutcome.UpToDate, (await UpdateChecker.CheckNowAsync()).Outcome);
        Assert.Null(UpdateChecker.PendingUpdate());
        Assert.Equal("Check for updates", UpdatePrompt.MenuLabel);

        Manifest("9.1.0");
        var staged = await UpdateChecker.CheckNowAsync();
        Assert.Equal((UpdateCheckOutcome.UpdateStaged, "9.1.0", 5), (staged.Outcome, staged.Version, staged.ExitCode));
        Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(UpdateChecker.PendingUpdate()!.SetupPath));
        Assert.Equal("Restart to update to v9.1.0", UpdatePrompt.MenuLabel);

        Manifest("9.1.0", declined: true);
        Assert.Equal(UpdateCheckOutcome.UpdateDeclined, (await UpdateChecker.CheckNowAsync()).Outcome);
        Assert.False(UpdateChecker.CanInstall(UpdateChecker.PendingUpdate()));
    }

    [Fact]
    public async Task ARefusingOrMissingUpdaterIsToldApart()
    {
        Manifest("9.1.0", exe: "another.exe");
        Assert.Equal(UpdateCheckOutcome.Refused, (await UpdateChecker.CheckNowAsync()).Outcome);
        File.Delete(Path.Combine(Feed, "eldeDor.json"));
        Assert.Equal(UpdateCheckOutcome.Failed, (await UpdateChecker.CheckNowAsync()).Outcome);
        Environment.SetEnvironmentVariable("ELDEDOR_UPDATER", Path.Combine(Feed, "missing", "psyUpdate.exe"));
        Assert.Equal(UpdateCheckOutcome.Unavailable, (await UpdateChecker.CheckNowAsync()).Outcome);
    }

    [Fact]
    public async Task TheHandOverStopsARunningHostAndAFailedInstallIsReportedOnTheNextLaunch()
    {
        Manifest("9.2.0");
        await UpdateChecker.CheckNowAsync();
        using var host = HeadlessTests.StartHost();
        try
        {
            Assert.Equal(HandOverResult.HandedOver, UpdateChecker.TryHandOverToUpdater());
            Assert.True(host.WaitForExit(20000));
            Assert.Equal("9.2.0", ProtectedJsonFile.Load<VaultData>(AppInfo.VaultPath).UpdateApplyAttempted);
        }
        finally { if (!host.HasExited) host.Kill(); }

        // The next launch finds this version still running.
        UpdateChecker.EvaluateLastApplyAttempt();
        Assert.Equal("9.2.0", UpdateChecker.TakeApplyFailureToReport());
        Assert.Null(UpdateChecker.TakeApplyFailureToReport());
        Assert.False(UpdateChecker.CanInstall(UpdateChecker.PendingUpdate()));
        Assert.Null(Vault.Current.Read(d => d.UpdateApplyAttempted));
    }

    [Fact]
    public async Task TheUpdaterInstallsOnlyOnceTheBrowserHasEnded()
    {
        using var browser = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false })!;
        var ran = Path.Combine(Feed, "ran");
        var setup = Path.Combine(Feed, "eldeDor_Setup.exe");
        File.WriteAllText(setup, $"#!/bin/sh\nkill -0 {browser.Id} 2>/dev/null && echo running > '{ran}' || echo ended > '{ran}'\nexit 1\n");
        Process.Start("chmod", $"+x \"{setup}\"")!.WaitForExit();
        Manifest("9.4.0");
        await UpdateChecker.CheckNowAsync();
        using var apply = Process.Start(new ProcessStartInfo("mono", $"\"{Updater}\" --mode apply --exe eldeDor.exe --installDir \"{Feed}\" --waitForPid {browser.Id}") { UseShellExecute = false })!;
        Assert.True(apply.WaitForExit(20000));
        Assert.Equal("ended", File.ReadAllText(ran).Trim());
    }

    [Fact]
    public async Task TheArchiveKeepsStagedInstallersAndPurgesThem()
    {
        Vault.Current.Update(d => d.Settings.ArchiveOldVersions = true);
        try
        {
            Manifest("9.3.0");
            await UpdateChecker.CheckNowAsync();
            Assert.Equal((1, 5L), VersionArchive.Contents());

            var page = new eldeDor.InternalPages.EldeDorResourceHandler(null);
            page.ProcessRequestAsync(new CefSharp.Request { Url = "eldedor://settings/?save=1" }, new NoCallback());
            Assert.Equal("eldedor://settings/?saved=1&confirmarchive=1", page.Headers["Location"]);
            Assert.Equal((1, 5L), VersionArchive.Contents());
            page.ProcessRequestAsync(new CefSharp.Request { Url = "eldedor://settings/?save=1&archive=1&revealarchive=1" }, new NoCallback());
            TestProfile.WaitOpened(VersionArchive.Directory);
            page.ProcessRequestAsync(new CefSharp.Request { Url = "eldedor://settings/?save=1&archivepurge=1" }, new NoCallback());
            Assert.Equal((0, 0L), VersionArchive.Contents());
            Assert.False(Vault.Current.Settings.ArchiveOldVersions);
        }
        finally { Vault.Current.Update(d => d.Settings.ArchiveOldVersions = false); }
    }

    private sealed class NoCallback : CefSharp.ICallback
    {
        public bool IsDisposed => false;
        public void Continue() { }
        public void Cancel() { }
        public void Dispose() { }
    }
}
