using System.Globalization;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using eldeDor.App;
using eldeDor.Storage;
using static eldeDor.App.Locale;

namespace eldeDor.Passwords;

/// <summary>
/// The browser's Passwords account: a client of Password Map
/// (passwordmap.com), which keeps every login encrypted on a server.
/// <para/>
/// The vault key lives in process memory while the vault is unlocked. The
/// file kept on disk holds the sign-in token, the server and the user name,
/// and, when a local copy is kept, the encrypted entries and the wrapped
/// vault key, so the vault opens without a connection.
/// </summary>
internal static class PasswordStore
{
    #region State

    internal static readonly PasswordService[] Services =
    [
        new("passwordmap.com", "https://passwordmap.com/api/v1"),
        new("dev.passwordmap.com", "https://dev.passwordmap.com/api/v1"),
    ];

    internal static readonly PasswordService DefaultService = Services[0];

    private const string FileName = "passwords.bin";
    private static readonly string FilePath = Path.Combine(AppInfo.DataDir, FileName);

    // One operation at a time, and the vault is this client's state, so
    // every operation that touches either takes the lock.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // Every mutation below runs under the gate above.
    private static PasswordsFile _file = new();
    private static PmClient _client = new(DefaultService.ApiBase);

    // The state and the entries are read synchronously from the Settings
    // page's render, so writes to them take this lock too.
    private static readonly object ViewLock = new();
    private static PasswordService? _service;
    private static PmVault? _vault;
    private static IReadOnlyList<PasswordView> _view = Array.Empty<PasswordView>();
    private static PasswordsState _state;
    private static PasswordsNotice _notice;
    private static int _noticeCount;
    private static Func<string>? _status;
    private static int _unsynced;
    private static bool _loaded;

    /// <summary>What the Settings page asks the host to do; nothing runs inside the page.</summary>
    internal static event Action? Changed;

    internal static PasswordService Service { get { Load(); lock (ViewLock) return _service ?? DefaultService; } }

    internal static string Host => Service.Host;

    internal static PasswordsState State { get { Load(); lock (ViewLock) return _state; } }
    internal static IReadOnlyList<PasswordView> Entries { get { lock (ViewLock) return _view; } }
    internal static PasswordsNotice Notice { get { lock (ViewLock) return _notice; } }
    internal static int NoticeCount { get { lock (ViewLock) return _noticeCount; } }
    /// <summary>
    /// The delegate is taken under the lock but invoked outside it, so a translation running in the
    /// delegate never holds ViewLock.
    /// </summary>
    internal static string Status { get { Func<string>? f; lock (ViewLock) f = _status; return f?.Invoke() ?? ""; } }
    internal static int Unsynced { get { lock (ViewLock) return _unsynced; } }
    internal static string User { get { Load(); lock (ViewLock) return _file.User; } }
    internal static bool KeepCopy { get { Load(); lock (ViewLock) return _file.KeepCopy; } }

    /// <summary>
    /// Read the file once, at the first question about the account.
    /// </summary>
    private static void Load()
    {
        lock (ViewLock)
        {
            if (_loaded)
                return;
            _loaded = true;
            // _loaded is set before reading, so a load that throws is not retried on every
            // property read.
            _file = ProtectedJsonFile.Load<PasswordsFile>(FilePath);
            if (_file.User is not null)
            {
                _service = _file.Server is null
                    ? DefaultService
                    : Services.FirstOrDefault(sv => sv.Host == _file.Server);
                // A saved server that is no longer in Services drops the whole account in memory.
                // It shows as signed out until a new sign-in overwrites the file.
                if (_service is null)
                    _file = new PasswordsFile();
                else
                {
                    _file.Server = _service.Host;
                    UseService(_service);
                }
            }
            // This comes after UseService, because replacing the client there starts it with no
            // token.
            _client.Token = _file.Token;
            _state = _file.User is null ? PasswordsState.SignedOut : PasswordsState.Locked;
            // Known user, no token: the vault can still open from a local copy, but syncing needs
            // a new sign-in.
            if (_file.User is not null && _file.Token is null)
                _notice = PasswordsNotice.SignInAgain;
        }
    }

    /// <summary>Point the client at a server, keeping the sign-in if it is unchanged.</summary>
    private static void UseService(PasswordService service)
    {
        // Keeping the same client keeps its token. A new client starts signed out.
        if (_client.BaseUrl == service.ApiBase)
            return;
        _client.Dispose();
        _client = new PmClient(service.ApiBase);
    }

    #endregion

    #region Operations

    /// <summary>
    /// Sign in as the password-manager user. The password is checked against
    /// the server right away, and the first sync follows it. On failure
    /// nothing is kept.
    /// </summary>
    internal static Task<Func<string>> SignIn(PasswordService service, string user, string password, bool keepCopy) =>
        Run(async () =>
        {
            user = user.Trim();
            if (user.Length == 0 || password.Length == 0)
                throw new PasswordsException(() => T("Enter the login and the password."));
            if (!Services.Contains(service))
                throw new PasswordsException(() => T("eldeDor does not know that server."));
            if (_file.User is not null)
                throw new PasswordsException(() => T("Sign out first."));

            UseService(service);
            // The file is replaced before the request, so Adopt writes into this account. The
            // catch puts an empty one back, so a failed sign-in leaves nothing on disk.
            _file = new PasswordsFile { Server = service.Host, User = user, KeepCopy = keepCopy };
            _client.Token = null;
            try
            {
                Adopt(await PmVault.SignIn(_client, user, password, "eldeDor on Windows").ConfigureAwait(false));
                // _service is set only after a successful sign-in, so Service never reports a
                // server the account is not on.
                lock (ViewLock) _service = service;
            }
            catch
            {
                _file = new PasswordsFile();
                _client.Token = null;
                throw;
            }
            SetNotice(PasswordsNotice.None);
            Publish();
            return await SyncCore().ConfigureAwait(false);
        });

    /// <summary>
    /// Open the vault with the master password: from the copy on this machine
    /// when one is kept, otherwise from the server. The vault key is kept in
    /// memory only; syncing starts once the vault is open.
    /// </summary>
    internal static Task<Func<string>?> Unlock(string password) =>
        Run(async () =>
        {
            if (_vault is not null)
                return null;
            if (_file.User is null)
                throw new PasswordsException(() => T("Sign in first."));
            if (password.Length == 0)
                throw new PasswordsException(() => T("Enter the master password."));

            PmVault? opened = null;

            // When a copy is kept on this machine, try that first, with no
            // network at all. The copy was stored in this module's own shape
            // by WriteCache, so there is nothing to reconcile.
            bool cacheRefused = false;
            // The local copy is tried with no network. A wrong password throws
            // CryptographicException, and only that falls through to the server.
            if (HasCache)
            {
                try
                {
                    opened = await PmVault.UnlockWith(_client, CachedInfo(), password).ConfigureAwait(false);
                    // _vault is set only after LoadCache succeeds, so a half-loaded vault is never
                    // published.
                    LoadCache(opened);
                    _vault = opened;
                }
                catch (CryptographicException)
                {
                    // The copy here may be wrapped under an older password;
                    // the server is asked below.
                    cacheRefused = true;
                }

                // Opened offline: sign in as well, so syncing can resume.
                if (opened is not null && _client.Token is null)
                    await SignInQuietly(password).ConfigureAwait(false);
            }
            if (opened is null)
            {
                try
                {
                    if (_client.Token is not null)
                    {
                        try
                        {
                            var info = PmVaultInfo.From(await _client.Request(HttpMethod.Get, "/vault", null).ConfigureAwait(false));
                            try
                            {
                                opened = await PmVault.UnlockWith(_client, info, password).ConfigureAwait(false);
                            }
                            catch (CryptographicException)
                            {
                                throw new PasswordsException(() => T("That master password is wrong."));
                            }
                        }
                        catch (PmApiException e) when (e.Status == 401)
                        {
                            // The session has expired: sign in afresh below.
                            DropToken();
                        }
                    }
                    // This path also covers no token and an expired token.
                    opened ??= await PmVault.SignIn(_client, _file.User!, password, "eldeDor on Windows").ConfigureAwait(false);
                }
                catch (Exception e) when (cacheRefused && IsNetwork(e))
                {
                    var host = Host;
                    throw new PasswordsException(() =>
                        T("That master password does not open this computer's copy, and {host} can't be reached to check it.", ("host", host)));
                }
                // Adopt is not called for the offline path above, because that vault was assigned
                // directly and SignInQuietly adopts it on success.
                Adopt(opened);
            }
            Publish();
            return await SyncCore().ConfigureAwait(false);
        });

    /// <summary>
    /// Sign in after an offline unlock, so syncing can resume. A failure only
    /// changes the notice: the vault stays open.
    /// </summary>
    private static async Task SignInQuietly(string password)
    {
        try
        {
            Adopt(await PmVault.SignIn(_client, _file.User!, password, "eldeDor on Windows").ConfigureAwait(false));
            if (_notice is PasswordsNotice.VaultReplaced or PasswordsNotice.SignInAgain)
                SetNotice(PasswordsNotice.None);
        }
        catch (PmException e) when (e.Code == "state_reset")
        {
            SetNotice(PasswordsNotice.ResetPending);
        }
        catch (Exception e) when (e is PmException || IsNetwork(e))
        {
            if (_notice is not (PasswordsNotice.Lost or PasswordsNotice.Rescue))
                SetNotice(PasswordsNotice.SignInAgain);
        }
    }

    /// <summary>
    /// Sign in again from the expired-session prompt. Only a correct password
    /// clears the prompt: a wrong one the server rejects leaves the offline
    /// vault and everything queued on it in place.
    /// </summary>
    internal static Task<Func<string>?> SignInAgain(string password) =>
        Run(async () =>
        {
            if (_file.User is null)
                throw new PasswordsException(() => T("Sign in first."));
            if (password.Length == 0)
                throw new PasswordsException(() => T("Enter the master password."));
            // The old token is cleared first, so a rejected password does not leave a session the
            // server has ended. The open vault and its queued items are not touched.
            _client.Token = null;
            Adopt(await PmVault.SignIn(_client, _file.User, password, "eldeDor on Windows").ConfigureAwait(false));
            if (_notice is PasswordsNotice.VaultReplaced or PasswordsNotice.SignInAgain)
                SetNotice(PasswordsNotice.None);
            Publish();
            return await SyncCore().ConfigureAwait(false);
        });

    /// <summary>
    /// Finish a password reset started on the website, signing in with the
    /// password the reset set. With <paramref name="oldPassword"/> the entries
    /// are kept under the new password; without it the vault starts empty.
    /// </summary>
    internal static Task<Func<string>> Recover(PasswordService service, string user, bool keepCopy, string resetPassword, string? oldPassword, string newPassword) =>
        Run(async () =>
        {
            // With an account already here, its user and server win over the arguments.
            user = (_file.User ?? user).Trim();
            // The server stays the one the account already has.
            if (_file.User is not null)
                service = Service;
            if (!Services.Contains(service))
                throw new PasswordsException(() => T("eldeDor does not know that server."));
            if (_file.User is null)
                UseService(service);
            if (user.Length == 0 || resetPassword.Length == 0)
                throw new PasswordsException(() => T("Enter the login and the password the reset set."));
            CheckNewPassword(newPassword);

            using PmClient recovery = new(service.ApiBase);
            PmReset reset;
            try
            {
                reset = await PmReset.SignIn(recovery, user, resetPassword, "eldeDor on Windows").ConfigureAwait(false);
            }
            catch (PmApiException e) when (e.Code == "invalid_credentials")
            {
                throw new PasswordsException(() => T("That is not the password the reset set."));
            }

            PmVault vault;
            try
            {
                vault = oldPassword is null
                    ? await reset.NewVault(newPassword).ConfigureAwait(false)
                    : await reset.Rekey(oldPassword, newPassword).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The reset stays pending whatever happens here, so put its
                // session away rather than leave a live token behind.
                try { await recovery.SignOut().ConfigureAwait(false); }
                catch (Exception ex) when (ex is PmException || IsNetwork(ex)) { }
                if (e is PmApiException { Code: "bad_auth_proof" })
                    throw new PasswordsException(() => T("That is not the old master password."));
                throw;
            }

            if (_file.User is null)
            {
                UseService(service);
                _file = new PasswordsFile { Server = service.Host, User = user, KeepCopy = keepCopy };
                lock (ViewLock) _service = service;
            }
            // The token is handed to _client and cleared on recovery, so disposing recovery at the
            // end of the using block does not touch the session.
            _client.Token = recovery.Token;
            recovery.Token = null;
            // The vault was made on the recovery client and must be moved to _client before
            // recovery is disposed.
            vault.Client = _client;
            Adopt(vault);
            if (_notice is not (PasswordsNotice.Lost or PasswordsNotice.Rescue))
                SetNotice(PasswordsNotice.None);
            Publish();
            // The result of the sync is ignored. The reset message is always returned.
            await SyncCore().ConfigureAwait(false);
            return () => oldPassword is null
                ? T("A new, empty vault. The old one is archived by Password Map, not deleted. Every other device was signed out.")
                : T("Recovered. Your entries are kept, and every other device was signed out.");
        });

    /// <summary>Forget the key in memory; the sign-in is kept.</summary>
    internal static Task Lock() => Run(() =>
    {
        DisposeVault();
        Publish();
        return Task.FromResult<Func<string>>(null!);
    });

    /// <summary>Forget the key as the program closes, without waiting long for a running operation.</summary>
    internal static void Shutdown()
    {
        // Closing does not wait more than two seconds for a running operation. If the gate is not
        // free, the key is not disposed here.
        if (!Gate.Wait(TimeSpan.FromSeconds(2)))
            return;
        try { DisposeVault(); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// End this computer's session on the server, forget the vault and the
    /// sign-in, and remove the file on disk.
    /// </summary>
    internal static Task<Func<string>> SignOut() => Run(async () =>
    {
        if (_client.Token is not null)
        {
            try { await _client.SignOut().ConfigureAwait(false); }
            catch (Exception e) when (e is PmException || IsNetwork(e)) { }
        }
        DisposeVault();
        _file = new PasswordsFile();
        _client.Token = null;
        lock (ViewLock) _service = null;
        SetNotice(PasswordsNotice.None);
        SetStatus(null);
        // A missing file is fine. Other IO errors are ignored, and SaveFile never rewrites the
        // file while signed out.
        try { File.Delete(FilePath); } catch (IOException) { }
        Publish();
        return null!;
    });

    /// <summary>Download what changed on other devices, then deliver what is queued.</summary>
    internal static Task<Func<string>> Sync() => Run(SyncCore);

    /// <summary>
    /// Create or replace an entry and deliver it. Saving while offline is not
    /// an error. Editing an entry that another device has since edited keeps
    /// both versions, yours as a conflict copy; editing one that another
    /// device deleted saves it as a new entry.
    /// </summary>
    internal static Task<(string Uuid, Func<string> Message)> Save(string? uuid, string name, string url,
        string login, string password, string notes) => RunValue(async () =>
    {
        var vault = RequireVault();
        if (name.Trim().Length == 0)
            throw new PasswordsException(() => T("An entry needs a name."));
        JsonObject? current = null;
        bool reborn = false;
        if (uuid is not null)
        {
            // An entry whose data cannot be decrypted cannot be merged, so editing it is refused.
            if (vault.Items.TryGetValue(uuid, out var item))
                current = item.Data ?? throw new PasswordsException(() =>
                    T("This entry cannot be read, so it cannot be edited."));
            else
            {
                // A uuid no longer in the vault is saved as a new item, and reborn picks the
                // message.
                uuid = null;
                reborn = true;
            }
        }
        PmPushSummary? push;
        string saved;
        try
        {
            saved = vault.Edit(PasswordEntry.Merge(current, name.Trim(), url.Trim(), login, password, notes), uuid);
        }
        catch (PmException e) when (e.Code == "item_too_large")
        {
            throw new PasswordsException(() => T("This entry is too large to keep. Shorten its notes."));
        }
        // The edit is on disk before the push, so it survives going offline or failing.
        WriteCache();
        Publish();
        push = await PushCore().ConfigureAwait(false);
        if (push?.Conflicts.Contains(saved) == true)
        {
            // The conflict copy is found through its ConflictOf link to the saved uuid, so the
            // page can select the version holding the user's text.
            var copy = push.Copies.FirstOrDefault(c => vault.Items.TryGetValue(c, out var other) &&
                PasswordEntry.ConflictOf(other.Data) == saved);
            return (copy ?? saved, () => T("Another device changed this entry first. Both versions are kept; yours is marked as a conflict copy."));
        }
        return (saved, reborn
            ? (Func<string>)(() => T("It had been deleted on another device, so it was saved as a new entry."))
            : push is null ? UnsyncedLine() : () => T("Saved."));
    });

    internal static Task<Func<string>> Delete(string uuid) => Run(async () =>
    {
        RequireVault().MarkDeleted(uuid);
        WriteCache();
        Publish();
        var push = await PushCore().ConfigureAwait(false);
        if (push?.Conflicts.Contains(uuid) == true)
            return () => T("This entry was changed on another device, so it was not deleted. Check it and delete it again if you still want to.");
        return push is null ? UnsyncedLine() : () => T("Deleted from every device.");
    });

    /// <summary>
    /// Keep an encrypted copy of the entries on this computer, or remove it
    /// and keep only the sign-in. Turning the copy off with queued changes
    /// first delivers them, and refuses when that is impossible.
    /// </summary>
    internal static Task<Func<string>?> SetKeepCopy(bool keep) => Run(async () =>
    {
        RequireVault();
        if (keep == _file.KeepCopy)
            return null;
        // Turning the copy off throws away queued items, so it is allowed only once nothing dirty
        // is left after a push.
        if (!keep && RequireVault().DirtyItems.Any())
        {
            await PushCore().ConfigureAwait(false);
            if (RequireVault().DirtyItems.Any())
            {
                var host = Host;
                throw new PasswordsException(() =>
                    T("Some changes here have not reached {host} yet. Sync first, then remove the local data.", ("host", host)));
            }
        }
        _file.KeepCopy = keep;
        if (keep)
            WriteCache();
        else
        {
            ClearCache();
            // ClearCache only empties the fields, so SaveFile is needed to remove the entries from
            // disk.
            SaveFile();
        }
        Publish();
        return keep
            ? (Func<string>)(() => T("An encrypted copy is kept on this machine, and opens without a connection."))
            : () => T("The local copy is gone. Only the sign-in is kept on this machine; entries are fetched when you unlock.");
    });

    /// <summary>
    /// Change the master password. The vault key stays the same, so every
    /// other device keeps reading. Needs a session token.
    /// </summary>
    internal static Task<Func<string>> ChangePassword(string current, string next) => Run(async () =>
    {
        var vault = RequireVault();
        RequireToken();
        CheckNewPassword(next);
        // Only a CryptographicException means the current password is wrong. Server errors go
        // through Explain.
        try { await vault.ChangePassword(current, next).ConfigureAwait(false); }
        catch (CryptographicException) { throw new PasswordsException(() => T("The current master password is wrong.")); }
        WriteCache();
        Publish();
        var host = Host;
        return () => T("Master password changed. It is your {host} login too, and every other device was signed out.",
            ("host", host));
    });

    internal static Task<IReadOnlyList<PmDevice>> Devices() => RunValue(async () =>
    {
        RequireToken();
        return await _client.Devices().ConfigureAwait(false);
    });

    internal static Task<Func<string>> RevokeDevice(long tokenId) => Run(async () =>
    {
        RequireToken();
        await _client.RevokeDevice(tokenId).ConfigureAwait(false);
        return () => T("Signed out.");
    });

    /// <summary>
    /// Left if the local vault was replaced while it had changes the server
    /// never saw, until they are copied into the new one — or given up on.
    /// </summary>
    private static List<JsonObject>? _rescue;

    /// <summary>
    /// Whether to put the unsynced changes found the last time the vault was
    /// replaced into the new one, or give them up. Nothing is overwritten
    /// either way.
    /// </summary>
    internal static Task<Func<string>> Rescue(bool carry) => Run(async () =>
    {
        var vault = RequireVault();
        // _rescue is cleared and the notice dropped before anything else, so the choice is offered
        // once, even when pushing fails.
        var kept = _rescue ?? [];
        _rescue = null;
        SetNotice(PasswordsNotice.None);
        if (!carry || kept.Count == 0)
        {
            Publish();
            return null!;
        }
        foreach (var item in kept)
            vault.Edit(item, null);
        WriteCache();
        Publish();
        var carried = kept.Count;
        return await PushCore().ConfigureAwait(false) is null
            ? UnsyncedLine()
            : () => N("{count} carried over.", carried);
    });

    /// <summary>Dismiss the notice about unsynced changes lost with a replaced copy.</summary>
    internal static void DismissNotice()
    {
        // This is not done under the gate, so it only touches the notice, which ViewLock protects.
        if (Notice != PasswordsNotice.Lost)
            return;
        SetNotice(PasswordsNotice.None);
        Changed?.Invoke();
    }

    #endregion

    #region Plumbing

    /// <summary>Serialise the whole operation on this machine, so an unlock never overlaps a sync.</summary>
    private static async Task<Func<string>> Run(Func<Task<Func<string>>> op)
    {
        Load();
        await Gate.WaitAsync().ConfigureAwait(false);
        // A PasswordsException passes through unchanged. Any other error becomes one with text
        // from Explain, and a state_reset error is tagged "reset" so the page can offer recovery.
        try { return await op().ConfigureAwait(false); }
        catch (PasswordsException) { throw; }
        catch (Exception e)
        {
            // Explain reads ClientHost now, while the client still points at the server that
            // failed.
            throw new PasswordsException(Explain(e), (e as PmException)?.Code == "state_reset" ? "reset" : null);
        }
        finally { Gate.Release(); }
    }

    private static async Task<T> RunValue<T>(Func<Task<T>> op)
    {
        T value = default!;
        // Run only carries a message back, so the result is captured in a closure and returned
        // once the gate is released.
        await Run(async () => { value = await op().ConfigureAwait(false); return null!; }).ConfigureAwait(false);
        return value;
    }

    private static Task<Func<string>> Run(Func<Func<string>> op) =>
        Run(() => Task.FromResult(op()));

    private static PmVault RequireVault() =>
        _vault ?? throw new PasswordsException(() => T("Passwords is locked."));

    private static void RequireToken()
    {
        if (_client.Token is null)
            throw new PasswordsException(() => T("Sign in again to do that."));
    }

    /// <summary>A new master password needs at least <see cref="PasswordEntry.MinMasterPassword"/> characters.</summary>
    private static void CheckNewPassword(string next)
    {
        // The limit is counted in UTF-16 code units.
        if (next.Length < PasswordEntry.MinMasterPassword)
            throw new PasswordsException(() => N("A master password needs at least {count} characters.", PasswordEntry.MinMasterPassword));
    }

    private static Func<string> UnsyncedLine()
    {
        var host = Host;
        return _file.KeepCopy
            ? (() => T("Kept on this machine. It syncs the next time {host} can be reached.", ("host", host)))
            : () => T("Not synced: {host} can't be reached. Lock before it syncs and the change is lost.", ("host", host));
    }

    /// <summary>Sync the open vault. Failures only change what the page says.</summary>
    private static async Task<Func<string>?> SyncCore()
    {
        var vault = _vault;
        if (vault is null)
            return null;
        // Without a token the vault stays usable offline. Only the status changes.
        if (_client.Token is null)
        {
            SetStatus(() => T("Not syncing"));
            Publish();
            return null;
        }
        SetStatus(() => T("Syncing…"));
        Publish();
        try
        {
            // Refresh runs first so a pending reset is shown before Pull or PushDirty can fail on
            // it.
            var first = await vault.Refresh().ConfigureAwait(false);
            if (first.ResetPending)
                SetNotice(PasswordsNotice.ResetPending);
            else if (_notice == PasswordsNotice.ResetPending)
                SetNotice(PasswordsNotice.None);
            // Sync pulls before it pushes, so what others changed is seen first. PushCore does the
            // reverse, so a user's own change is delivered before anything else.
            await vault.Pull().ConfigureAwait(false);
            var push = await vault.PushDirty().ConfigureAwait(false);
            Synced();
            var copies = push.Copies.Count;
            return copies == 0 ? null : () =>
                N("{count} of your changes met a change from another device. Both versions are kept, and yours are marked as conflict copies.", copies);
        }
        catch (Exception e) when (Handled(e))
        {
            return null;
        }
        finally
        {
            // This runs in finally, so the cursor and dirty flags reached before a failure are
            // still saved.
            WriteCache();
            Publish();
        }
    }

    /// <summary>Deliver what is queued, then download what changed elsewhere. Null when nothing could be delivered.</summary>
    private static async Task<PmPushSummary?> PushCore()
    {
        var vault = _vault;
        if (vault is null || _client.Token is null)
        {
            SetStatus(_file.User is null ? null : (Func<string>)(() => T("Not syncing")));
            return null;
        }
        SetStatus(() => T("Syncing…"));
        Publish();
        try
        {
            var summary = await vault.PushDirty().ConfigureAwait(false);
            await vault.Pull().ConfigureAwait(false);
            Synced();
            return summary;
        }
        catch (Exception e) when (Handled(e))
        {
            return null;
        }
        finally
        {
            WriteCache();
            Publish();
        }
    }

    private static void Synced()
    {
        // The time is formatted once, so the status keeps the sync time, not the time it is read.
        var at = DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture);
        SetStatus(() => T("Synced {time}", ("time", at)));
    }

    /// <summary>Sorts a sync failure into what is worth telling people: the login expired, the vault was replaced, the server is busy, or there is no network.</summary>
    private static bool Handled(Exception e)
    {
        // Only a 401 drops the token. A 429 keeps it and only shows the wait.
        if ((e as PmApiException)?.Status == 401)
        {
            // Only the session is spent; the open vault stays open.
            DropToken();
            SetNotice(PasswordsNotice.SignInAgain);
            SetStatus(() => T("Not syncing"));
            return true;
        }
        // A changed epoch means the vault was replaced on the server. The token is dropped so that
        // the next sign-in goes through Adopt, which sets the queued items aside.
        if (e is PmException { Code: "vault_epoch_changed" or "vault_epoch_mismatch" })
        {
            DropToken();
            SetNotice(PasswordsNotice.VaultReplaced);
            SetStatus(() => T("Not syncing"));
            return true;
        }
        if ((e as PmApiException)?.Status == 429)
        {
            SetStatus(WaitStatus(((PmApiException)e).RetryAfter));
            return true;
        }
        // Errors that are neither a network failure nor the cases above are not handled here and
        // reach Run as failures.
        if (!IsNetwork(e))
            return false;
        // The count is read at the moment of failure, so it includes the item just queued.
        var waiting = _vault?.DirtyItems.Count() ?? 0;
        if (waiting > 0) SetStatus(() => N("Offline, {count} unsynced", waiting));
        else SetStatus(() => T("Offline"));
        return true;
    }

    /// <summary>The ways this client reports that the connection failed, as opposed to the service.</summary>
    private static bool IsNetwork(Exception e) =>
        e is HttpRequestException or TaskCanceledException or TimeoutException;

    /// <summary>
    /// Changes to the token are saved right away, so the next start does not reuse a session the
    /// server refused.
    /// </summary>
    private static void DropToken()
    {
        _client.Token = null;
        _file.Token = null;
        SaveFile();
    }

    /// <summary>
    /// Take over a freshly opened vault. When it is the same vault under the
    /// same key, the items and queued changes already here carry over and
    /// are pushed the next time <see cref="PmVault.PushDirty"/> runs;
    /// otherwise the queued changes are held for the user to carry over or
    /// give up (<see cref="Rescue"/>).
    /// </summary>
    private static void Adopt(PmVault fresh)
    {
        // Order matters below. The old vault's items are moved or copied out before old.Dispose
        // runs, and _rescue is filled before the notice check at the end reads it.
        var old = _vault;
        bool reconciled = false;
        if (old is not null)
        {
            // All three must match: user, epoch and key. A changed epoch or key means items queued
            // under the old vault cannot be pushed as they are, so they go to _rescue instead.
            if (old.UserId == fresh.UserId && old.Epoch == fresh.Epoch && old.SameKey(fresh))
            {
                // The same vault under the same key: the changes survive and
                // are pushed next time instead of being thrown away.
                foreach (var (uuid, item) in old.Items)
                    fresh.Items[uuid] = item;
                fresh.Cursor = old.Cursor;
                // The moved items now belong to fresh, so they are cleared from old before it is
                // disposed.
                old.Items.Clear();
                reconciled = true;
            }
            else
            {
                // A different vault or key: the unsynced changes are neither
                // sent nor deleted; the user decides, once.
                _rescue = old.DirtyItems.Where(i => !i.Deleted && i.Data is not null)
                    .Select(i => (JsonObject)i.Data!.DeepClone()).ToList();
            }
            old.Dispose();
        }
        else if (HasCache && _file.UserId == fresh.UserId)
        {
            if (_file.Epoch == fresh.Epoch)
            {
                // The copy kept here belongs to this vault, so its changes
                // carry over.
                LoadCache(fresh);
                reconciled = true;
            }
            // The copy belongs to an earlier epoch and is about to be
            // replaced; say how many unsynced changes go with it.
            else if ((_file.Items?.Count(r => r.Dirty && !r.Deleted) ?? 0) is > 0 and var lost)
                SetNotice(PasswordsNotice.Lost, lost);
        }
        // A vault that was not reconciled starts from cursor 0, so the next Pull fetches
        // everything, not just changes since a position from another vault.
        if (!reconciled)
            fresh.Cursor = 0;
        _vault = fresh;
        // The token from the sign-in that produced fresh is stored in the file, so the next start
        // is already signed in.
        _file.Token = _client.Token;
        // A _rescue left from an earlier Adopt is still shown here, even if this call reconciled.
        // An empty list is reset to null, so Rescue sees "nothing kept".
        if (_rescue is { Count: > 0 })
            SetNotice(PasswordsNotice.Rescue, _rescue.Count);
        else
            _rescue = null;
        // The copy is cleared first, so when KeepCopy is off WriteCache saves only the sign-in and
        // no entries from the old vault stay on disk.
        ClearCache();
        WriteCache();
    }

    private static void DisposeVault()
    {
        _vault?.Dispose();
        _vault = null;
        _rescue = null;
        if (_notice == PasswordsNotice.Rescue)
            SetNotice(PasswordsNotice.None);
    }

    #region Local copy

    /// <summary>
    /// The copy counts only when the flag is on and the key material is present. ClearCache resets
    /// all of these, so a cleared copy is never tried.
    /// </summary>
    private static bool HasCache =>
        _file.KeepCopy && _file.UserId > 0 && _file.KdfSalt != null && _file.WrappedVaultKey != null;

    private static PmVaultInfo CachedInfo() => new(_file.UserId, _file.KdfIter,
        _file.KdfSalt, _file.WrappedVaultKey, _file.Epoch, false);

    /// <summary>
    /// Read the local copy into the vault just opened. Every item keeps its
    /// stored bytes, so one that cannot be opened reads as damaged rather
    /// than as missing.
    /// </summary>
    private static void LoadCache(PmVault vault)
    {
        vault.Items.Clear();
        foreach (var record in _file.Items ?? [])
        {
            // Records with an id PmCrypto rejects, or with no blob, are skipped and so disappear
            // at the next WriteCache.
            if (!PmCrypto.IsItemId(record.Uuid) || record.Blob == null)
                continue;
            vault.Items[record.Uuid] = new PmItem(record.Uuid)
            {
                Revision = record.Revision,
                Blob = record.Blob,
                Dirty = record.Dirty,
                Deleted = record.Dirty && record.Deleted,
                Data = vault.TryOpen(record.Uuid, record.Blob),
            };
        }
        vault.Cursor = _file.Cursor;
    }

    private static void WriteCache()
    {
        var vault = _vault;
        if (_file.KeepCopy && vault is not null)
        {
            _file.UserId = vault.UserId;
            _file.KdfIter = vault.Info.KdfIter;
            _file.KdfSalt = vault.Info.KdfSalt;
            _file.WrappedVaultKey = vault.Info.WrappedVaultKey;
            _file.Epoch = vault.Epoch;
            _file.Cursor = vault.Cursor;
            // Items with no blob are not written, so an item never written to the local copy is
            // not saved.
            _file.Items = vault.Items.Values.Where(i => i.Blob is not null).Select(i => new PasswordsRecord
            {
                Uuid = i.Uuid, Revision = i.Revision, Blob = i.Blob,
                Dirty = i.Dirty, Deleted = i.Deleted,
            }).ToList();
        }
        // SaveFile runs even when no copy is kept, so token and notice changes still reach the
        // disk.
        SaveFile();
    }

    private static void ClearCache()
    {
        _file.UserId = 0;
        _file.KdfIter = 0;
        _file.KdfSalt = null;
        _file.WrappedVaultKey = null;
        _file.Epoch = 0;
        _file.Cursor = 0;
        _file.Items = null;
    }

    private static void SaveFile()
    {
        // While signed out nothing is written. This is what keeps the file deleted by SignOut from
        // coming back.
        if (_file.User is null)
            return;
        // Save errors are turned into a status rather than thrown, so a sync that reached the
        // server is not reported as failed.
        try { ProtectedJsonFile.Save(FilePath, _file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A failed local save must not undo a synced vault.
            SetStatus(() => T("Not saved locally"));
        }
    }
    #endregion

    private static void SetStatus(Func<string>? status) { lock (ViewLock) _status = status; }
    private static void SetNotice(PasswordsNotice notice, int count = 0) { lock (ViewLock) { _notice = notice; _noticeCount = count; } }

    /// <summary>Refresh what the Settings page shows, and ask the host for a render.</summary>
    private static void Publish()
    {
        lock (ViewLock)
        {
            var vault = _vault;
            _state = vault is null ? (_file.User is null ? PasswordsState.SignedOut : PasswordsState.Locked) : PasswordsState.Unlocked;
            // Items deleted here but not yet pushed are hidden, while dirty edits stay visible
            // with their flag. Data is cloned so the page never holds an object that a sync may
            // change.
            _view = vault is null ? Array.Empty<PasswordView>() : vault.Items.Values
                .Where(i => !i.Dirty || !i.Deleted)
                .Select(i => new PasswordView(i.Uuid, i.Data?.DeepClone() as JsonObject, i.Dirty))
                .OrderBy(v => PasswordEntry.Name(v.Data), StringComparer.CurrentCultureIgnoreCase).ToList();
            _unsynced = vault?.DirtyItems.Count() ?? 0;
        }
        // Changed is raised outside ViewLock, so a handler that reads the properties above cannot
        // deadlock.
        Changed?.Invoke();
    }

    /// <summary>Where this account's server lives, for error text, read from the one this client is set at.</summary>
    private static string ClientHost => new Uri(_client.BaseUrl!).Host;

    /// <summary>An error the Settings page can show without losing its place.</summary>
    private static Func<string> Explain(Exception e)
    {
        var host = ClientHost;
        var code = (e as PmException)?.Code ?? "";
        return e switch
        {
            PmException { Code: "invalid_credentials" } => () => T("The user name or master password is wrong."),
            PmException { Code: "state_legacy" } => () => T("Sign in once at {host} to upgrade this account, then try again.", ("host", host)),
            PmException { Code: "state_reset" } => () => T("This account's password was reset on the website. Recover it below."),
            PmException { Code: "bad_auth_proof" } => () => T("That master password is wrong."),
            PmApiException { Status: 429 } over => TooMany(over.RetryAfter),
            PmException { Code: "reset_pending" } => () => T("Finish the password reset first."),
            PmException { Code: "not_reset" } => () => T("The reset was already finished on another device. Sign in with the new master password."),
            PmException { Code: "weak_kdf" or "unsupported_kdf" } => () => T("{host} asked for weaker encryption than eldeDor accepts, so nothing was sent.", ("host", host)),
            PmException { Code: "redirect_refused" } => () => T("{host} answered with a redirect, which eldeDor refuses, so nothing was sent onward.", ("host", host)),
            PmApiException { Status: 401 } => () => T("This computer was signed out. Sign in again."),
            PmException => () => T("Something went wrong ({code}). Try again.", ("code", code)),
            CryptographicException => () => T("That master password is wrong."),
            HttpRequestException { InnerException: AuthenticationException } => () => T("The connection to {host} failed its certificate check, so nothing was sent.", ("host", host)),
            TaskCanceledException or TimeoutException => () => T("{host} did not answer in time.", ("host", host)),
            HttpRequestException => () => T("{host} can't be reached.", ("host", host)),
            _ => () => T("Something went wrong. Try again."),
        };
    }

    /// <summary>
    /// The outer condition is whether there is a usable wait at all. The inner one picks the unit.
    /// </summary>
    private static Func<string> TooMany(TimeSpan? after) => Wait(after) is { } wait
        ? wait.Seconds
            ? () => N("Too many attempts. Try again in {count} seconds.", wait.Span)
            : () => N("Too many attempts. Try again in {count} minutes.", wait.Span)
        : () => T("Too many attempts. Try again in a few minutes.");

    private static Func<string> WaitStatus(TimeSpan? after) => Wait(after) is { } wait
        ? wait.Seconds
            ? () => N("Wait {count} seconds", wait.Span)
            : () => N("Wait {count} minutes", wait.Span)
        : () => T("Wait a few minutes");

    /// <summary>Lockouts under ninety seconds are said in seconds, longer ones in minutes, rounded up.</summary>
    private static (long Span, bool Seconds)? Wait(TimeSpan? after)
    {
        // A server that sends Retry-After: 0 must not be read as "wait 0 seconds".
        if (after is not { } span || span <= TimeSpan.Zero)
            return null;
        return span.TotalSeconds < 90
            ? ((long)Math.Ceiling(span.TotalSeconds), true)
            : ((long)Math.Ceiling(span.TotalMinutes), false);
    }
    #endregion
}
