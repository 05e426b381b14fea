using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace eldeDor.Storage;

/// <summary>
/// DPAPI-encrypted JSON stores for the current user, written atomically.
/// </summary>
internal static class ProtectedJsonFile
{
    /// <summary>
    /// Null properties are omitted, keeping stored files small; they deserialize back as null.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    internal static T Load<T>(string path) where T : new()
    {
        try
        {
            if (!File.Exists(path))
                return new T();

            var sealedBytes = File.ReadAllBytes(path);
            // The CurrentUser scope means only the same Windows user can decrypt the file.
            var json = ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(json, Options) ?? new T();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // Corrupt store: start clean rather than refusing to launch.
            return new T();
        }
    }

    /// <summary>
    /// Reads a store another live process may be replacing right now.
    ///
    /// The file is opened with read, write and delete sharing, so a concurrent replacement
    /// does not block the read: the handle sees either the complete old store or the one
    /// that replaced it. A sharing violation is retried once.
    /// </summary>
    internal static T LoadShared<T>(string path) where T : new()
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                    return new T();

                // One byte run, then unprotect once. A `CryptographicException` is DATA corruption
                // and must not be retried; only the IO failure is.
                byte[] bytes;
                // Reading the whole file into memory first ensures the complete byte run is
                // unprotected once, after the handle closes.
                using (var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }

                var json = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<T>(json, Options) ?? new T();
            }
            catch (IOException) when (attempt == 0)
            {
                // One short retry keeps a momentary miss from being mistaken for an empty store.
                Thread.Sleep(50);
            }
            catch
            {
                // A corrupt store starts clean rather than refusing to launch.
                return new T();
            }
        }

        // Reached only if both attempts fail with IOException, an empty store is the result.
        return new T();
    }

    /// <summary>
    /// Atomic write: a temp file that is fully flushed, then a rename over the store. A process
    /// that dies mid-write leaves the previous store intact rather than a half-written one.
    /// </summary>
    internal static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value, Options), null, DataProtectionScope.CurrentUser);

        // A fixed temp name means two concurrent saves to the same path would collide on the temp
        // file.
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(sealedBytes, 0, sealedBytes.Length);
            // Flushing to disk before the rename ensures the renamed file holds the complete
            // bytes.
            stream.Flush(flushToDisk: true);
        }

        // The rename replaces the store in one step, so readers see either the old or the new
        // file.
        File.Move(temp, path, overwrite: true);
    }
}
