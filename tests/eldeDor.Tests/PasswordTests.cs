using System.Text.Json.Nodes;
using eldeDor.App;
using eldeDor.Passwords;
using eldeDor.Storage;

namespace eldeDor.Tests;

/// <summary>The Password Map jobs, through PasswordStore as the pane calls it, against the stand-in server.</summary>
public class PasswordTests
{
    private static readonly string FilePath = Path.Combine(AppInfo.DataDir, "passwords.bin");

    /// <summary>Signs out whatever the last test left, then recovers the account as a new user does.</summary>
    private static async Task Recover(string user)
    {
        PasswordMapServer.EnsureRunning();
        await PasswordStore.SignOut();
        await PasswordStore.Recover(PasswordStore.DefaultService, user, true, PasswordMapServer.ResetPassword, null, "master of " + user);
        Assert.Equal(PasswordsState.Unlocked, PasswordStore.State);
    }

    /// <summary>Another device of the same account.</summary>
    private static async Task<PmVault> OtherDevice(string user, string password)
    {
        var vault = await PmVault.SignIn(new PmClient(PasswordMapServer.Api), user, password, "other device");
        await vault.Pull();
        return vault;
    }

    [Fact]
    public async Task ANewAccountRecoversIntoAnEmptyVaultAndASavedEntryReachesServerAndFile()
    {
        await Recover("newbie");
        Assert.Empty(PasswordStore.Entries);

        var (uuid, message) = await PasswordStore.Save(null, "Mail", "https://mail.example", "me", "s3cret", "");
        Assert.Equal("Saved.", message());
        Assert.Contains(ProtectedJsonFile.Load<PasswordsFile>(FilePath).Items!, r => r.Uuid == uuid && !r.Dirty);
        using var other = await OtherDevice("newbie", "master of newbie");
        Assert.Equal("s3cret", PasswordEntry.Field(other.Items[uuid].Data, "password"));
    }

    [Fact]
    public async Task AWrongMasterPasswordIsToldAndTheRightOneUnlocksOfflineFromTheLocalCopy()
    {
        await Recover("offline");
        var (uuid, _) = await PasswordStore.Save(null, "Bank", "https://bank.example", "me", "pin", "");
        await PasswordStore.Lock();
        Assert.Equal(PasswordsState.Locked, PasswordStore.State);

        var wrong = await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.Unlock("not the master"));
        Assert.Equal("That master password is wrong.", wrong.Message);

        PasswordMapServer.Stop();
        await PasswordStore.Unlock("master of offline");
        Assert.Equal(PasswordsState.Unlocked, PasswordStore.State);
        Assert.Contains(PasswordStore.Entries, e => e.Uuid == uuid);
        Assert.Equal("Offline", PasswordStore.Status);
    }

    [Fact]
    public async Task TwoDevicesEditingOneEntryKeepAConflictCopy()
    {
        await Recover("conflict");
        var (uuid, _) = await PasswordStore.Save(null, "Shop", "https://shop.example", "me", "first", "");
        using var other = await OtherDevice("conflict", "master of conflict");
        other.Edit(PasswordEntry.Merge(other.Items[uuid].Data, "Shop", "https://shop.example", "me", "theirs", ""), uuid);
        await other.PushDirty();

        var (copy, message) = await PasswordStore.Save(uuid, "Shop", "https://shop.example", "me", "mine", "");
        Assert.StartsWith("Another device changed this entry first.", message());
        Assert.NotEqual(uuid, copy);
        var entries = PasswordStore.Entries.ToDictionary(e => e.Uuid, e => e.Data);
        Assert.Equal("theirs", PasswordEntry.Field(entries[uuid], "password"));
        Assert.Equal(("mine", uuid), (PasswordEntry.Field(entries[copy], "password"), PasswordEntry.ConflictOf(entries[copy])));
    }

    [Fact]
    public async Task AChangedMasterPasswordSignsInAndTheOldOneNoLonger()
    {
        await Recover("changer");
        var (uuid, _) = await PasswordStore.Save(null, "Forum", "https://forum.example", "me", "pw", "");
        Assert.Equal("The current master password is wrong.",
            (await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.ChangePassword("wrong", "a new master password"))).Message);
        await PasswordStore.ChangePassword("master of changer", "a new master password");
        await PasswordStore.SignOut();

        await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.SignIn(PasswordStore.DefaultService, "changer", "master of changer", true));
        await PasswordStore.SignIn(PasswordStore.DefaultService, "changer", "a new master password", true);
        Assert.Contains(PasswordStore.Entries, e => e.Uuid == uuid);
    }

    [Fact]
    public async Task SignOutDeletesTheFile()
    {
        await Recover("leaver");
        Assert.True(File.Exists(FilePath));
        await PasswordStore.SignOut();
        Assert.False(File.Exists(FilePath));
        Assert.Equal(PasswordsState.SignedOut, PasswordStore.State);
    }

    [Fact]
    public async Task DevicesAreListedAndRevokedAndAnEndedTokenAsksToSignInAgain()
    {
        await Recover("devices");
        using var other = await OtherDevice("devices", "master of devices");
        var devices = await PasswordStore.Devices();
        Assert.Equal(2, devices.Count);
        var device = Assert.Single(devices, d => !d.Current);
        Assert.Equal("other device", device.Name);

        await PasswordStore.RevokeDevice(device.TokenId);
        var ended = await Assert.ThrowsAsync<PmApiException>(() => other.Pull());
        Assert.Equal(401, ended.Status);

        var mine = Assert.Single(devices, d => d.Current);
        using var third = await OtherDevice("devices", "master of devices");
        await third.Client.RevokeDevice(mine.TokenId);
        await PasswordStore.Sync();
        Assert.Equal(PasswordsNotice.SignInAgain, PasswordStore.Notice);
    }

    [Fact]
    public async Task TooManySignInsTellHowLongToWait()
    {
        await Recover("hasty");
        await PasswordStore.SignOut();
        await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.SignIn(PasswordStore.DefaultService, "hasty", "guess one", true));
        await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.SignIn(PasswordStore.DefaultService, "hasty", "guess two", true));
        var refused = await Assert.ThrowsAsync<PasswordsException>(() => PasswordStore.SignIn(PasswordStore.DefaultService, "hasty", "master of hasty", true));
        Assert.Matches(@"^Too many attempts\. Try again in \d+ seconds\.$", refused.Message);
    }
}
