using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>
/// Recovery of a lost account.
/// </summary>
internal sealed class PmReset
{
    private PmReset(PmClient client, long userId, int kdfIter, string kdfSalt)
    {
        Client = client;
        UserId = userId;
        KdfIter = kdfIter;
        KdfSalt = kdfSalt;
    }

    internal PmClient Client { get; }
    internal long UserId { get; }
    internal int KdfIter { get; }
    internal string KdfSalt { get; }

    /// <summary>
    /// Sign in for a reset and read the key derivation parameters the old
    /// vault key sits under.
    /// </summary>
    internal static async Task<PmReset> SignIn(PmClient client, string user, string password, string deviceName, CancellationToken ct = default)
    {
        // This sign-in sends the password itself instead of a derived proof.
        var token = await client.Request(HttpMethod.Post, "/tokens", new JsonObject
        {
            ["user"] = user,
            ["password"] = password,
            ["device_name"] = deviceName,
        }, ct).ConfigureAwait(false);
        client.Token = PmJson.String(token, "token");

        var info = await client.Request(HttpMethod.Get, "/reset", null, ct).ConfigureAwait(false);
        if (PmJson.String(info, "kdf_alg") != "pbkdf2-sha256")
            throw new PmException("unsupported_kdf", "unsupported key derivation");
        var iter = PmJson.Int(info, "kdf_iter");
        // Same floor as a normal sign-in, applied to the parameters the old key sits under.
        if (iter < 100000) throw new PmException("weak_kdf", "kdf iterations too low");

        return new PmReset(client, PmJson.Long(info, "user_id"), iter, PmJson.String(info, "kdf_salt"));
    }

    /// <summary>
    /// Fetch the old vault key with the old password's proof and rewrap it
    /// under a key from the new password.
    /// </summary>
    internal async Task<PmVault> Rekey(string oldPassword, string newPassword, int iterations = 600000, CancellationToken ct = default)
    {
        // Derived off the calling thread; the old keys serve both as proof and as the key for the
        // unwrap inside the rewrap.
        var old = await Task.Run(() => PmCrypto.DeriveKeys(oldPassword, PmCrypto.B64uDecode(KdfSalt), KdfIter), ct).ConfigureAwait(false);
        using (old)
        {
            // trade the proof for the old wrapped vault key
            var unlocked = await Client.Request(HttpMethod.Post, "/reset/unlock", new JsonObject
            {
                ["old_auth_proof"] = old.AuthProof,
            }, ct).ConfigureAwait(false);

            // seal it under a key from the new password
            var (keys, body) = await PmVault.NewKeyParams(newPassword, iterations, ct).ConfigureAwait(false);
            using (keys)
            {
                body["old_auth_proof"] = old.AuthProof;
                // The vault key keeps its value, so entries sealed under it stay readable after
                // the reset.
                body["wrapped_vault_key"] = PmCrypto.RewrapVaultKey(old.EncKey, PmJson.String(unlocked, "wrapped_vault_key"), keys.EncKey, UserId);
                var rekeyed = await Client.Request(HttpMethod.Post, "/reset/rekey", body, ct).ConfigureAwait(false);
                // the rekey hands out a fresh token
                Client.Token = PmJson.String(rekeyed, "token");
                // Opens with the new enc key, which unwraps the key just uploaded.
                return await PmVault.Open(Client, keys.EncKey, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Start over with an empty vault once the old key is gone for good.
    /// </summary>
    internal async Task<PmVault> NewVault(string newPassword, int iterations = 600000, CancellationToken ct = default)
    {
        var (keys, body) = await PmVault.NewKeyParams(newPassword, iterations, ct).ConfigureAwait(false);
        using (keys)
        {
            var (vaultKey, wrapped) = PmCrypto.CreateVaultKey(keys.EncKey, UserId);
            // The new key is not held here; Open recovers it from the wrapped copy on the server.
            CryptographicOperations.ZeroMemory(vaultKey);

            body["wrapped_vault_key"] = wrapped;
            var fresh = await Client.Request(HttpMethod.Post, "/reset/new-vault", body, ct).ConfigureAwait(false);
            // The new vault comes with a fresh token that Open needs.
            Client.Token = PmJson.String(fresh, "token");
            return await PmVault.Open(Client, keys.EncKey, ct).ConfigureAwait(false);
        }
    }
}
