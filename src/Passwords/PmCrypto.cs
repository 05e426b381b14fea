using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>
/// The client side of Password Map's cryptography. PBKDF2-SHA256 turns the master password into an
/// auth proof and a separate encryption key; the vault key and every item are sealed with AES-256-CBC
/// and HMAC-SHA256 over the bound context, IV and ciphertext (encrypt-then-MAC). A seal opened with
/// the wrong key, or moved to another user or item, throws <see cref="CryptographicException"/>.
/// </summary>
internal static class PmCrypto
{
    private const string Version = "v1.";

    internal static PmKeys DeriveKeys(string password, byte[] salt, int iterations)
    {
        // This derives 64 bytes. The first 32 become the auth proof, sent as base64url, and the
        // last 32 the encryption key. The master bytes are zeroed, but the copies handed to PmKeys
        // are kept.
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256);
        var master = kdf.GetBytes(64);
        try { return new PmKeys(B64uEncode(master.Take(32).ToArray()), master.Skip(32).ToArray()); }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    /// <summary>
    /// Base64url without padding: 32 bytes give 44 characters with one "=", so 43 are returned.
    /// </summary>
    internal static string B64uEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] B64uDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4: 43 characters get one "=", 44 get none. A length
        // with remainder 1 stays invalid and throws FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    internal static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    internal static string NewItemId() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// Only the lowercase, hyphenated form that NewItemId produces is accepted.
    /// </summary>
    internal static bool IsItemId(string id) =>
        Guid.TryParseExact(id, "D", out _) && id == id.ToLowerInvariant();

    /// <summary>A fresh random vault key and its copy wrapped under <paramref name="encKey"/>.</summary>
    internal static (byte[] vaultKey, string wrapped) CreateVaultKey(byte[] encKey, long userId)
    {
        // The caller owns the plain vault key and must keep or zero it.
        var key = RandomNumberGenerator.GetBytes(32);
        return (key, Seal(encKey, KeyContext(userId), key));
    }

    internal static byte[] UnwrapVaultKey(byte[] encKey, string? wrapped, long userId) =>
        Open(encKey, KeyContext(userId), wrapped);

    internal static string RewrapVaultKey(byte[] oldEncKey, string? wrapped, byte[] newEncKey, long userId)
    {
        var key = UnwrapVaultKey(oldEncKey, wrapped, userId);
        try { return Seal(newEncKey, KeyContext(userId), key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <param name="associated">More context to bind into the seal, if any.</param>
    internal static string EncryptItem(byte[] vaultKey, long userId, string uuid, JsonObject data, string? associated) =>
        Seal(vaultKey, ItemContext(userId, uuid, associated), Encoding.UTF8.GetBytes(data.ToJsonString()));

    internal static JsonObject? DecryptItem(byte[] vaultKey, long userId, string uuid, string blob)
    {
        // Every failure gives null: wrong key, wrong user or uuid, text that is not JSON or not an
        // object. The context here is built with associated null, so only seals made without extra
        // context open.
        try { return JsonNode.Parse(Encoding.UTF8.GetString(Open(vaultKey, ItemContext(userId, uuid, null), blob))) as JsonObject; }
        catch { return null; }
    }

    private static string KeyContext(long userId) => "pm-vault-key:" + userId;

    /// <summary>
    /// For example, user 7 gives "pm-item:7:" + uuid, then ":" + associated when that is given.
    /// </summary>
    private static string ItemContext(long userId, string uuid, string? associated) =>
        "pm-item:" + userId + ":" + uuid + (associated is null ? "" : ":" + associated);

    private static string Seal(byte[] key, string context, byte[] plain)
    {
        var (encKey, macKey) = SubKeys(key);
        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var body = aes.IV.Concat(cipher).ToArray();
        // The layout is "v1." + base64url(IV 16 | ciphertext | MAC 32). A fresh IV per seal makes
        // equal plaintexts seal differently.
        return Version + B64uEncode(body.Concat(Mac(macKey, context, body)).ToArray());
    }

    private static byte[] Open(byte[] key, string context, string? sealedText)
    {
        byte[] all;
        // A null value, a missing prefix or bad base64 all become empty, so the length check
        // throws one CryptographicException for all of them.
        try { all = sealedText is not null && sealedText.StartsWith(Version, StringComparison.Ordinal) ? B64uDecode(sealedText.Substring(Version.Length)) : []; }
        catch (FormatException) { all = []; }
        // The minimum is 64 bytes: IV 16, at least one AES block of 16, and MAC 32. Even empty
        // plaintext pads to one block.
        if (all.Length < 16 + 16 + 32)
            throw new CryptographicException("not a sealed value");
        var (encKey, macKey) = SubKeys(key);
        var body = all.Take(all.Length - 32).ToArray();
        // The MAC is checked in fixed time before any decryption, so a tampered or moved seal
        // never reaches AES.
        if (!CryptographicOperations.FixedTimeEquals(Mac(macKey, context, body), all.Skip(body.Length).ToArray()))
            throw new CryptographicException("the key does not open this seal");
        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.IV = body.Take(16).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(body, 16, body.Length - 16);
    }

    /// <summary>
    /// Both subkeys are derived from one key with separate labels, so AES and the MAC never use the
    /// same bytes.
    /// </summary>
    private static (byte[] Enc, byte[] Mac) SubKeys(byte[] key)
    {
        using var hmac = new HMACSHA256(key);
        return (hmac.ComputeHash(Encoding.ASCII.GetBytes("enc")), hmac.ComputeHash(Encoding.ASCII.GetBytes("mac")));
    }

    private static byte[] Mac(byte[] macKey, string context, byte[] body)
    {
        using var hmac = new HMACSHA256(macKey);
        // The zero byte ends the context, so context text cannot run into the body bytes.
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(context).Concat(new byte[] { 0 }).Concat(body).ToArray());
    }
}
