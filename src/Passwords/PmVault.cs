using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <param name="Uuid">Named after the server field that carries it.</param>
internal readonly record struct PmChange(string Uuid, JsonObject? Data, bool Deleted = false)
{
    internal static PmChange Delete(string uuid) => new(uuid, null, true);
}

internal sealed class PmPushSummary
{
    /// <summary>Uuids the server took: new entries, stored edits and deletions.</summary>
    internal List<string> Applied { get; } = new();
    /// <summary>Uuids the server refused because it had newer.</summary>
    internal List<string> Conflicts { get; } = new();
    /// <summary>Fresh uuids holding the edits the server refused.</summary>
    internal List<string> Copies { get; } = new();
}

/// <summary>
/// The unlocked vault that belongs to the server account.
///
/// Holds the vault key and a local cache of decrypted items. Never
/// persisted anywhere by itself.
/// </summary>
internal sealed class PmVault : IDisposable
{
    // mirrors the server limits
    internal const int MaxPushChanges = 500;
    /// <summary>
    /// Per-push byte budget; each change is also counted with a 128-character allowance for its
    /// JSON envelope.
    /// </summary>
    internal const int MaxPushBytes = 7936 * 1024;
    /// <summary>
    /// Limit on a single sealed envelope, checked both when staging and when pushing.
    /// </summary>
    internal const int MaxBlobChars = 1024 * 1024;

    private byte[] _vaultKey;

    /// <summary>
    /// Ordinal keys so uuids compare exactly, byte for byte, regardless of culture.
    /// </summary>
    internal Dictionary<string, PmItem> Items { get; } = new(StringComparer.Ordinal);

    internal PmVault(PmClient client, PmVaultInfo info, byte[] vaultKey)
    {
        Client = client;
        Info = info;
        _vaultKey = vaultKey;
    }

    internal PmClient Client { get; set; }
    internal PmVaultInfo Info { get; private set; }
    internal long UserId => Info.UserId;
    internal long Epoch => Info.VaultEpoch;

    /// <summary>
    /// Change feed position. Lives on the device, not the server: the
    /// device is where the data is cached, so it decides what has been
    /// seen. Zero replays everything.
    /// </summary>
    internal long Cursor { get; set; }

    /// <summary>
    /// True when both handles hold the same key. Compares in constant time.
    /// </summary>
    internal bool SameKey(PmVault other) =>
        CryptographicOperations.FixedTimeEquals(_vaultKey, other._vaultKey);

    /// <summary>
    /// Decrypt an envelope, or null when this key cannot read it.
    /// </summary>
    internal JsonObject? TryOpen(string uuid, string blob)
    {
        // Any failure, from a wrong key to a malformed blob, collapses to null so one bad entry
        // cannot stop a pull.
        try { return PmCrypto.DecryptItem(_vaultKey, UserId, uuid, blob); }
        catch { return null; }
    }

    /// <summary>
    /// The uuid and user id go into the seal, so a blob sealed for one uuid cannot be opened under
    /// another.
    /// </summary>
    internal string Seal(string uuid, JsonObject data) =>
        PmCrypto.EncryptItem(_vaultKey, UserId, uuid, data, null);

    // ------------------------------------------------------------------
    // entering a vault
    // ------------------------------------------------------------------

    internal static async Task<PmVault> SignIn(PmClient client, string user, string password, string deviceName, CancellationToken ct = default)
    {
        var pre = await client.Prelogin(user, ct).ConfigureAwait(false);
        // only an active account has a vault to open
        var state = PmJson.OptString(pre, "state") ?? "";
        // An account in any other state fails with a code carrying that state, for example
        // "state_" plus the server value.
        if (state != "v1")
            throw new PmException("state_" + state, "account state is " + state);
        if (PmJson.String(pre, "kdf_alg") != "pbkdf2-sha256")
            throw new PmException("unsupported_kdf", "unsupported key derivation");
        var iter = PmJson.Int(pre, "kdf_iter");
        // Floor on the server-supplied count, so a server cannot make the password cheap to guess.
        if (iter < 100000) throw new PmException("weak_kdf", "kdf iterations too low");

        // pbkdf2 off the UI thread; everything after it is network
        using var keys = await Task.Run(() => PmCrypto.DeriveKeys(password, PmCrypto.B64uDecode(PmJson.String(pre, "kdf_salt")), iter), ct).ConfigureAwait(false);
        var token = await client.Request(HttpMethod.Post, "/tokens", new JsonObject
        {
            ["user"] = user,
            ["auth_proof"] = keys.AuthProof,
            ["device_name"] = deviceName,
        }, ct).ConfigureAwait(false);
        // The token must be set before Open, since Open's request depends on the signed-in client.
        client.Token = PmJson.String(token, "token");
        return await Open(client, keys.EncKey, ct).ConfigureAwait(false);
    }

    internal static async Task<PmVault> Unlock(PmClient client, string password, CancellationToken ct = default)
    {
        var info = PmVaultInfo.From(await client.Request(HttpMethod.Get, "/vault", null, ct).ConfigureAwait(false));
        return await UnlockWith(client, info, password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlock without another probe of the vault: the caller already has
    /// the info.
    /// </summary>
    internal static async Task<PmVault> UnlockWith(PmClient client, PmVaultInfo info, string password, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            // Derivation and unwrap both run off the calling thread; a wrong password surfaces as
            // an exception from the unwrap.
            using var keys = PmCrypto.DeriveKeys(password, PmCrypto.B64uDecode(info.KdfSalt), info.KdfIter);
            return new PmVault(client, info, PmCrypto.UnwrapVaultKey(keys.EncKey, info.WrappedVaultKey, info.UserId));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlock with a key already derived.
    /// </summary>
    internal static async Task<PmVault> Open(PmClient client, byte[] encKey, CancellationToken ct = default)
    {
        var info = PmVaultInfo.From(await client.Request(HttpMethod.Get, "/vault", null, ct).ConfigureAwait(false));
        return new PmVault(client, info, PmCrypto.UnwrapVaultKey(encKey, info.WrappedVaultKey, info.UserId));
    }

    // ------------------------------------------------------------------
    // the synchronizing round trip
    // ------------------------------------------------------------------

    /// <summary>
    /// Derive a password's keys and the JSON body every password-changing
    /// endpoint takes: changing the password with the old one, the reset
    /// rekey, and starting over with a new vault.
    /// </summary>
    internal static async Task<(PmKeys Keys, JsonObject Body)> NewKeyParams(string password, int iterations, CancellationToken ct = default)
    {
        // A fresh salt on every call, so a new password never reuses the previous derivation.
        var salt = PmCrypto.NewSalt();
        var keys = await Task.Run(() => PmCrypto.DeriveKeys(password, salt, iterations), ct).ConfigureAwait(false);
        return (keys, new JsonObject
        {
            ["kdf_alg"] = "pbkdf2-sha256",
            ["kdf_iter"] = iterations,
            ["kdf_salt"] = PmCrypto.B64uEncode(salt),
            ["auth_proof"] = keys.AuthProof,
        });
    }

    /// <summary>
    /// Re-read the vault parameters that change server-side without
    /// touching the key.
    /// </summary>
    internal async Task<PmVaultInfo> Refresh(CancellationToken ct = default)
    {
        var info = PmVaultInfo.From(await Client.Request(HttpMethod.Get, "/vault", null, ct).ConfigureAwait(false));
        // Checked before Info is replaced, so a replaced vault never slips in under the old key.
        CheckEpoch(info.VaultEpoch);
        Info = info;
        return info;
    }

    /// <summary>
    /// Walk the change feed from the stored cursor until the server has
    /// nothing more: new entries, edits, deletions from any device.
    /// Entries with unsent local edits are kept as they are; the next
    /// push turns those into conflict copies.
    /// </summary>
    internal async Task<int> Pull(CancellationToken ct = default)
    {
        var absorbed = 0;
        JsonObject page;
        do
        {
            // Invariant culture keeps the cursor plain digits in the query string.
            page = await Client.Request(HttpMethod.Get, "/items?since=" + Cursor.ToString(CultureInfo.InvariantCulture), null, ct).ConfigureAwait(false);
            CheckEpoch(PmJson.Long(page, "vault_epoch"));
            if (page["items"] is JsonArray items)
                foreach (var item in items.OfType<JsonObject>())
                {
                    var uuid = PmJson.String(item, "uuid");
                    // an entry with unsent edits keeps its local data: the
                    // next push sees that the server moved and splits it
                    // into a conflict copy, without adopting the remote text
                    if (Items.TryGetValue(uuid, out var held) && held.Dirty) continue;
                    Absorb(uuid, item);
                    absorbed++;
                }
            // The cursor advances only after a page is fully absorbed; a failure mid-page replays
            // that page next time.
            Cursor = PmJson.Long(page, "next_since");
        } while (PmJson.OptBool(page, "has_more"));
        return absorbed;
    }

    private void CheckEpoch(long epoch)
    {
        // a reset replaced the vault under our key: anything decrypted
        // with it is now wrong, so stop rather than report errors
        if (epoch != Epoch)
            throw new PmException("vault_epoch_changed", "the vault was replaced after a password reset; sign in again");
    }

    /// <summary>
    /// Take a change row as the server has it.
    /// Decrypt failures keep the envelope and drop the data: the entry
    /// belongs to a vault generation this device cannot read.
    /// </summary>
    private void Absorb(string uuid, JsonObject server)
    {
        if (PmJson.OptBool(server, "deleted"))
        {
            // Removing an absent uuid is harmless, so deletions of unseen entries need no check.
            Items.Remove(uuid);
            return;
        }
        var blob = PmJson.String(server, "blob");
        Items[uuid] = new PmItem(uuid)
        {
            Revision = PmJson.Long(server, "revision"),
            Blob = blob,
            Data = TryOpen(uuid, blob),
        };
    }

    /// <summary>
    /// Stage an edit to the local cache; uuid null creates an entry.
    /// The seal happens here so the uuid is final by the time the
    /// plaintext is saved. The returned uuid identifies what the user
    /// added or changed, including a fresh one for a conflict copy.
    /// </summary>
    internal string Edit(JsonObject data, string? uuid = null)
    {
        uuid ??= PmCrypto.NewItemId();
        var blob = Seal(uuid, data);
        if (blob.Length > MaxBlobChars)
            throw new PmException("item_too_large", "this entry is too large to keep");
        // An existing entry keeps its Revision, which becomes the base revision for the push.
        if (!Items.TryGetValue(uuid, out var item)) Items[uuid] = item = new PmItem(uuid);
        item.Data = data;
        item.Blob = blob;
        item.Dirty = true;
        item.Deleted = false;
        return uuid;
    }

    /// <summary>
    /// Stage a deletion. An entry that never reached the server has
    /// nothing to delete there, so it only leaves this device.
    /// </summary>
    internal void MarkDeleted(string uuid)
    {
        if (!Items.TryGetValue(uuid, out var item)) return;
        // Never acknowledged by the server, so there is nothing to delete remotely.
        if (item.Revision == 0) { Items.Remove(uuid); return; }
        item.Dirty = true;
        item.Deleted = true;
    }

    internal IEnumerable<PmItem> DirtyItems => Items.Values.Where(i => i.Dirty);

    /// <summary>
    /// Send every staged edit and deletion. Rows that could not be
    /// decrypted are left out.
    /// </summary>
    internal Task<PmPushSummary> PushDirty(CancellationToken ct = default) =>
        Push(DirtyItems.Where(i => i.Deleted || i.Data is not null)
            .Select(i => i.Deleted ? PmChange.Delete(i.Uuid) : new PmChange(i.Uuid, i.Data!)).ToList(),
            ct);

    /// <summary>
    /// Send changes and fold the results into the local cache.
    ///
    /// An edit the server refused because it had moved on is sealed again
    /// under a fresh uuid and sent as a copy, in the same call. The user's
    /// edit and the change that ran ahead of it both survive, as two
    /// entries. A deletion losing its race needs no copy: the server copy
    /// is returned and the user sees the entry again.
    /// </summary>
    internal async Task<PmPushSummary> Push(IReadOnlyList<PmChange> changes, CancellationToken ct = default)
    {
        var summary = new PmPushSummary();
        var pending = new Queue<PmChange>(changes);

        while (pending.Count > 0)
        {
            var batch = new JsonArray();
            var sent = new List<(PmChange Change, string? Blob)>();
            var bytes = 0;
            while (pending.Count > 0 && sent.Count < MaxPushChanges)
            {
                var change = pending.Peek();
                // An entry missing from the cache is sent with base revision zero, as a new entry.
                var baseRevision = Items.TryGetValue(change.Uuid, out var held) ? held.Revision : 0;

                if (change.Deleted)
                {
                    pending.Dequeue();
                    // deleted before it was ever sent: nothing to tell the server
                    if (held is null || baseRevision == 0) { Items.Remove(change.Uuid); summary.Applied.Add(change.Uuid); continue; }
                    batch.Add(new JsonObject { ["uuid"] = change.Uuid, ["base_revision"] = baseRevision, ["deleted"] = true });
                    sent.Add((change, null));
                    bytes += 128; // envelope only
                    continue;
                }

                // sealed before sizing: an entry bigger than the limit is
                // answered with item_too_large, not with silence
                var blob = Seal(change.Uuid, change.Data!);
                if (blob.Length > MaxBlobChars)
                    throw new PmException("item_too_large", "this entry is too large to keep");
                // A single entry is always sent even if it alone exceeds the byte budget;
                // otherwise the batch closes and the change stays queued.
                if (sent.Count > 0 && bytes + blob.Length + 128 > MaxPushBytes) break;
                pending.Dequeue();
                batch.Add(new JsonObject { ["uuid"] = change.Uuid, ["base_revision"] = baseRevision, ["blob"] = blob });
                sent.Add((change, blob));
                bytes += blob.Length + 128;
            }
            // Only reached once nothing is left to batch, so the outer loop ends.
            if (sent.Count == 0) break;

            var response = await Client.Request(HttpMethod.Post, "/items", new JsonObject
            {
                ["vault_epoch"] = Epoch,
                ["changes"] = batch,
            }, ct).ConfigureAwait(false);
            CheckEpoch(PmJson.Long(response, "vault_epoch"));
            var results = response["results"] as JsonArray
                ?? throw new PmException("bad_response", "push results missing");

            // results run parallel to the batch
            for (var i = 0; i < sent.Count; i++)
            {
                var (change, sentBlob) = sent[i];
                // Any missing, reordered or mismatched result aborts the whole fold, since later
                // indices can no longer be trusted.
                if (i >= results.Count || results[i] is not JsonObject r || PmJson.OptString(r, "uuid") != change.Uuid)
                    throw new PmException("bad_response", "push results out of order");

                if (PmJson.OptString(r, "status") == "ok")
                {
                    if (change.Deleted)
                        Items.Remove(change.Uuid);
                    else
                        Items[change.Uuid] = new PmItem(change.Uuid) { Revision = PmJson.Long(r, "revision"), Blob = sentBlob, Data = change.Data };
                    summary.Applied.Add(change.Uuid);
                    continue;
                }

                // the server's side won: keep it, and keep our edit
                if (r["server"] is JsonObject server) Absorb(change.Uuid, server);
                else Items.Remove(change.Uuid);

                // A conflict whose server side now equals the change is not
                // real. It happens when the first push succeeded but its HTTP
                // response was lost, so this retry meets its own earlier write
                // one revision later: copying that would flag a successful save
                // as unsaved and leave a conflict copy of it in the vault.
                Items.TryGetValue(change.Uuid, out var remoteAfter);
                var converged = change.Deleted
                    ? remoteAfter is null
                    : remoteAfter?.Data is not null && JsonNode.DeepEquals(remoteAfter.Data, change.Data);
                // For example, a lost response to a write at revision 4 gives a retry a conflict
                // at revision 5 with equal data, and that counts as applied.
                if (converged) { summary.Applied.Add(change.Uuid); continue; }

                summary.Conflicts.Add(change.Uuid);
                if (change.Deleted) continue;
                var copy = (JsonObject)change.Data!.DeepClone();
                copy["conflict"] = new JsonObject
                {
                    ["of"] = change.Uuid,
                    ["at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                };
                // Edit stages the copy under a new uuid with revision zero, so it goes out as a
                // new entry.
                var newUuid = Edit(copy);
                summary.Copies.Add(newUuid);
                // Queued copies go out in a later batch of this same call, so one call both
                // records the conflict and saves the copy.
                pending.Enqueue(new PmChange(newUuid, copy));
            }
        }
        return summary;
    }

    /// <summary>
    /// Edit and save one entry: a new one when uuid is null, else the one named.
    /// Returns the uuid of whatever the user edited, which differs from the
    /// one named when the server refused the first write: the entry was
    /// changed elsewhere and the local text became a conflict copy.
    /// </summary>
    internal async Task<string> Save(JsonObject data, string? uuid = null, CancellationToken ct = default)
    {
        uuid = Edit(data, uuid);
        var summary = await Push(new[] { new PmChange(uuid, data) }, ct).ConfigureAwait(false);
        // The last copy is the one made for this edit, since only one change was pushed.
        return summary.Copies.Count > 0 ? summary.Copies[^1] : uuid;
    }

    internal Task<PmPushSummary> Remove(string uuid, CancellationToken ct = default)
    {
        MarkDeleted(uuid);
        return Push(new[] { PmChange.Delete(uuid) }, ct);
    }

    // ------------------------------------------------------------------
    // a password changed with the old one as proof
    // ------------------------------------------------------------------

    /// <summary>
    /// Change the vault password: both proofs, and the vault key
    /// rewrapped under a key from the new one.
    ///
    /// Nothing else is re-encrypted.
    /// </summary>
    internal async Task<PmVaultInfo> ChangePassword(string current, string next, int iterations = 600000, CancellationToken ct = default)
    {
        var old = await Task.Run(() =>
        {
            var keys = PmCrypto.DeriveKeys(current, PmCrypto.B64uDecode(Info.KdfSalt), Info.KdfIter);
            // The unwrap only proves the current password is right; the key itself is wiped at
            // once.
            try { CryptographicOperations.ZeroMemory(PmCrypto.UnwrapVaultKey(keys.EncKey, Info.WrappedVaultKey, UserId)); }
            catch { keys.Dispose(); throw; }
            return keys;
        }, ct).ConfigureAwait(false);
        using (old)
        {
            var (keys, body) = await NewKeyParams(next, iterations, ct).ConfigureAwait(false);
            using (keys)
            {
                body["current_auth_proof"] = old.AuthProof;
                // Only the wrapped key changes; entries stay sealed under the same vault key.
                body["wrapped_vault_key"] = PmCrypto.RewrapVaultKey(old.EncKey, Info.WrappedVaultKey, keys.EncKey, UserId);
                var response = await Client.Request(HttpMethod.Post, "/account/password", body, ct).ConfigureAwait(false);
                // The response replaces Info so later unlocks use the new salt and iteration
                // count.
                Info = PmVaultInfo.From(response);
                return Info;
            }
        }
    }

    public void Dispose()
    {
        // Zeroed before the reference is dropped, and Data cleared so plaintext is no longer
        // reachable through items held elsewhere.
        CryptographicOperations.ZeroMemory(_vaultKey);
        _vaultKey = Array.Empty<byte>();
        foreach (var item in Items.Values) item.Data = null;
        Items.Clear();
    }
}
