using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>A failure the Password Map client names with a code the store can act on.</summary>
internal class PmException : Exception
{
    internal PmException(string code, string message) : base(message) => Code = code;

    internal string Code { get; }
}

/// <summary>An error answer from the server: its HTTP status, its error code, and how long to wait after a 429.</summary>
internal sealed class PmApiException : PmException
{
    internal PmApiException(int status, string code, string message, TimeSpan? retryAfter) : base(code, message)
    {
        Status = status;
        RetryAfter = retryAfter;
    }

    internal int Status { get; }
    internal TimeSpan? RetryAfter { get; }
}

/// <summary>Strict readers for the server's JSON: a field of the wrong type is a bad response, never a default.</summary>
internal static class PmJson
{
    internal static string String(JsonObject o, string key) =>
        OptString(o, key) ?? throw Bad(key);

    internal static string? OptString(JsonObject o, string key) =>
        o[key] switch
        {
            null => null,
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            _ => throw Bad(key),
        };

    internal static int Int(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : throw Bad(key);

    internal static long Long(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : throw Bad(key);

    internal static bool OptBool(JsonObject o, string key) =>
        o[key] switch
        {
            null => false,
            JsonValue v when v.TryGetValue<bool>(out var b) => b,
            _ => throw Bad(key),
        };

    private static PmException Bad(string key) => new("bad_response", "missing or malformed field " + key);
}
