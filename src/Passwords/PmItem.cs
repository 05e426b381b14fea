using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>
/// One cached vault entry, plaintext included.
///
/// Data is null when the entry could not be decrypted with this device's
/// key (written before a password reset). It stays out of pushes, so a
/// sync never destroys what it cannot read.
/// </summary>
internal sealed class PmItem
{
    /// <summary>
    /// Uuid is fixed at construction because the sealed envelope is bound to it; changing it would
    /// make the blob unreadable.
    /// </summary>
    internal PmItem(string uuid) => Uuid = uuid;

    internal string Uuid { get; }
    /// <summary>
    /// Zero means the server has never acknowledged this entry, which is how deletions and pushes
    /// tell local-only entries apart.
    /// </summary>
    internal long Revision { get; set; }

    /// <summary>
    /// Everything inside the ciphertext envelope, when it could be read.
    /// </summary>
    internal JsonObject? Data { get; set; }

    /// <summary>
    /// The envelope exactly as it came off the server or went to it.
    /// </summary>
    internal string? Blob { get; set; }

    /// <summary>
    /// Edited here and not yet acknowledged by the server.
    /// </summary>
    internal bool Dirty { get; set; }

    /// <summary>
    /// Deleted here and not yet acknowledged. The row stays until the
    /// server confirms, so an update cannot resurrect it.
    /// </summary>
    internal bool Deleted { get; set; }
}
