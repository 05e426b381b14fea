using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>
/// JSON over HTTPS to a Password Map server, relative to its API base. The session token travels as
/// a bearer header; redirects are refused; an error answer becomes <see cref="PmApiException"/>.
/// </summary>
internal sealed class PmClient : IDisposable
{
    /// <summary>
    /// Automatic redirects are off, so a 3xx reaches the status check and is refused rather than
    /// followed. A request taking over 30 seconds is cancelled by HttpClient.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    internal PmClient(string baseUrl) => BaseUrl = baseUrl;

    internal string? BaseUrl { get; }

    /// <summary>The session; null is signed out.</summary>
    internal string? Token { get; set; }

    internal Task<JsonObject> Prelogin(string user, CancellationToken ct) =>
        Request(HttpMethod.Post, "/prelogin", new JsonObject { ["user"] = user }, ct);

    internal Task SignOut() => Request(HttpMethod.Delete, "/tokens/current", null);

    internal async Task<IReadOnlyList<PmDevice>> Devices()
    {
        var list = await Request(HttpMethod.Get, "/tokens", null).ConfigureAwait(false);
        // A missing devices array or a non-object entry throws PmException with the code
        // "bad_response".
        return (list["devices"] as JsonArray ?? throw new PmException("bad_response", "devices missing"))
            .Select(d => d as JsonObject ?? throw new PmException("bad_response", "device malformed"))
            .Select(d => new PmDevice(PmJson.Long(d, "token_id"), PmJson.String(d, "name"), PmJson.String(d, "scope"), PmJson.OptBool(d, "current")))
            .ToList();
    }

    /// <summary>
    /// InvariantCulture keeps the id as plain digits, e.g. "/tokens/42".
    /// </summary>
    internal Task RevokeDevice(long tokenId) =>
        Request(HttpMethod.Delete, "/tokens/" + tokenId.ToString(System.Globalization.CultureInfo.InvariantCulture), null);

    internal async Task<JsonObject> Request(HttpMethod method, string path, JsonObject? body, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, BaseUrl!.TrimEnd('/') + path);
        if (Token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // When the AuthenticationException is already the direct inner exception, the filter is
        // false and the original passes through unchanged.
        try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) when (e.InnerException is not AuthenticationException && TlsFailure(e) is { } tls)
        {
            // Mono nests the certificate failure deeper; the store reads it one level down.
            throw new HttpRequestException(e.Message, tls);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // A 3xx is rejected before its body is read.
            if (status is >= 300 and < 400)
                throw new PmException("redirect_refused", "the server answered with a redirect");
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject? json;
            // A body that is not JSON, or not an object, gives null, so errors still carry the
            // fallback code below.
            try { json = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { json = null; }

            if (!response.IsSuccessStatusCode)
            {
                var retry = response.Headers.RetryAfter;
                // The code falls back to "http_" plus the status, e.g. "http_503". The message
                // falls back to the reason phrase, or "". The retry delay comes from Retry-After
                // as a delta, or as date minus now, which is negative once that date has passed.
                throw new PmApiException(status,
                    json?["error"] is JsonValue code && code.TryGetValue<string>(out var c) ? c : "http_" + status,
                    json?["message"] is JsonValue m && m.TryGetValue<string>(out var said) ? said : response.ReasonPhrase ?? "",
                    retry?.Delta ?? (retry?.Date is { } at ? at - DateTimeOffset.UtcNow : null));
            }
            // A success whose body is not a JSON object throws, even when the body is empty.
            return json ?? throw new PmException("bad_response", "the answer was not a JSON object");
        }
    }

    private static AuthenticationException? TlsFailure(Exception? e)
    {
        for (; e is not null; e = e.InnerException)
            if (e is AuthenticationException tls)
                return tls;
        return null;
    }

    public void Dispose() => _http.Dispose();
}
