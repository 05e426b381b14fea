using System.Security.Cryptography;
using System.Text;

namespace eldeDor.InternalPages;

/// <summary>
/// A one-time secret that proves a certificate consent came from the
/// panel it was handed to. Only one secret is held at a time; it expires
/// and is consumed on the first redemption attempt.
/// </summary>
static class CertificateConsent
{
    // How long a consent secret may sit unredeemed. The panel is read
    // immediately, so this only has to cover a window left unattended.
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Guards the key and its issue time so they are always read and written together.
    /// </summary>
    static readonly object Gate = new object();

    static string? _key;
    static DateTime _issuedUtc;

    /// <summary>
    /// The secret to hand the panel. Replaces any previous one, so only
    /// the last panel is offered a way back.
    /// </summary>
    internal static string Issue()
    {
        // 16 random bytes give a 32-character hex secret.
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (Gate) { _key = key; _issuedUtc = DateTime.UtcNow; }
        return key;
    }

    /// <summary>
    /// True if offered is the current secret and has not expired.
    /// Consumes it. Constant time.
    /// </summary>
    internal static bool Redeem(string offered)
    {
        string? held;
        DateTime issued;
        // The secret is cleared before it is checked, so a wrong guess also uses it up and only
        // one try is ever allowed.
        lock (Gate) { held = _key; issued = _issuedUtc; _key = null; }

        if (held == null || string.IsNullOrEmpty(offered)) return false;
        // UtcNow keeps the age check immune to local clock zone changes.
        if (DateTime.UtcNow - issued > Lifetime) return false;
        // Byte arrays of different lengths compare false without a content comparison.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(held), Encoding.ASCII.GetBytes(offered));
    }
}
