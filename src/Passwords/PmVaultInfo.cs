using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>What the server says about a vault: its owner, key derivation, wrapped key and generation.</summary>
internal sealed class PmVaultInfo
{
    internal PmVaultInfo(long userId, int kdfIter, string? kdfSalt, string? wrappedVaultKey, long vaultEpoch, bool resetPending)
    {
        UserId = userId;
        KdfIter = kdfIter;
        KdfSalt = kdfSalt;
        WrappedVaultKey = wrappedVaultKey;
        VaultEpoch = vaultEpoch;
        ResetPending = resetPending;
    }

    internal long UserId { get; }
    internal int KdfIter { get; }
    internal string? KdfSalt { get; }
    internal string? WrappedVaultKey { get; }
    internal long VaultEpoch { get; }
    internal bool ResetPending { get; }

    /// <summary>Refuses parameters weaker than a sign-in accepts, since the unlock paths trust them.</summary>
    internal static PmVaultInfo From(JsonObject o)
    {
        if (PmJson.String(o, "kdf_alg") != "pbkdf2-sha256")
            throw new PmException("unsupported_kdf", "unsupported key derivation");
        var iter = PmJson.Int(o, "kdf_iter");
        if (iter < 100000) throw new PmException("weak_kdf", "kdf iterations too low");
        return new(PmJson.Long(o, "user_id"), iter, PmJson.OptString(o, "kdf_salt"), PmJson.OptString(o, "wrapped_vault_key"),
            PmJson.Long(o, "vault_epoch"), PmJson.OptBool(o, "reset_pending"));
    }
}

/// <summary>One signed-in device of the account; Scope "reset" is a session that is finishing a reset.</summary>
internal sealed record PmDevice(long TokenId, string Name, string Scope, bool Current);

/// <summary>The two keys a master password gives: the proof sent in its place, and the key that wraps the vault key.</summary>
internal sealed class PmKeys : IDisposable
{
    internal PmKeys(string authProof, byte[] encKey)
    {
        AuthProof = authProof;
        EncKey = encKey;
    }

    internal string AuthProof { get; private set; }
    internal byte[] EncKey { get; }

    public void Dispose()
    {
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(EncKey);
        AuthProof = "";
    }
}
