using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services;

/// <summary>
/// Client for the GALVORIX signature sync endpoints: list, create, and delete the signatures
/// attached to the signed-in account. Every call needs a valid access token; the caller
/// supplies one through the injected <paramref name="tokenProvider"/> so each request
/// gets a token that is fresh at request time - a single up-front snapshot would expire
/// mid-sync.
///
/// Status mapping: 0 = nothing sent (bad or unusable token), 401 gets the "Please sign in"
/// copy, 403 points at email verification, 404 says the signature is gone, 413 gets the
/// oversized-signature copy; everything else is a generic "couldn't sync" with the server's
/// own message carried on the exception.
/// </summary>
public sealed class SignatureSyncClient
{
    private sealed class ListResponse
    {
        [JsonPropertyName("signatures")] public List<RemoteSignature>? Signatures { get; set; }

        [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    }

    private sealed class CreateRequest
    {
        [JsonPropertyName("name")] public string? Name { get; set; }

        [JsonPropertyName("source")] public string? Source { get; set; }

        [JsonPropertyName("png_base64")] public string PngBase64 { get; set; } = "";
    }

    private sealed class CreateResponse
    {
        [JsonPropertyName("signature")] public RemoteSignature? Signature { get; set; }
    }

    private sealed class OkResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }

        [JsonPropertyName("id")] public string? Id { get; set; }
    }

    private sealed class ApiError
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Every request URL is this origin plus a path built below; GALVORIX_SIGNATURES_URL (an
    /// absolute http or https URL) points it at another server.
    /// </summary>
    private static readonly string Origin = ServerAddress.Resolve("GALVORIX_SIGNATURES_URL", "https://signatures.example");
    private const string SignaturesPath = "/api/galvorix/signatures";
    /// <summary>
    /// Items per page requested from the list endpoint.
    /// </summary>
    private const int PageLimit = 200;
    // Hard ceiling on pagination for defense against a misbehaving cursor. A healthy
    // server returns next_cursor until the set runs out; anything past this is an
    // infinite-loop bug, not a signature library.
    private const int MaxPages = 100;

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _tokenProvider;

    public SignatureSyncClient(Func<CancellationToken, Task<string>> tokenProvider, HttpClient? http = null)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _http = http ?? new HttpClient();
    }

    /// <summary>Every signature on the account, following pagination to exhaustion.</summary>
    public async Task<IReadOnlyList<RemoteSignature>> ListAllAsync(CancellationToken ct = default)
    {
        var all = new List<RemoteSignature>();
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            // The first page has no cursor; later pages pass the server's cursor escaped, so
            // reserved characters survive the query string.
            var path = $"{SignaturesPath}?limit={PageLimit}";
            if (!string.IsNullOrEmpty(cursor))
                path += "&cursor=" + Uri.EscapeDataString(cursor);
            using var req = await BuildRequestAsync(HttpMethod.Get, path, ct).ConfigureAwait(false);
            var response = await SendAsync<ListResponse>(req, ct).ConfigureAwait(false);
            // A null or empty page still reads its cursor, so an empty page with a cursor moves on
            // rather than stopping.
            if (response?.Signatures != null && response.Signatures.Count > 0)
                all.AddRange(response.Signatures);
            cursor = response?.NextCursor;
            // No cursor means the set is exhausted; with MaxPages 100 and PageLimit 200, at most
            // 20,000 signatures are gathered.
            if (string.IsNullOrEmpty(cursor))
                break;
        }

        return all;
    }

    /// <summary>Pushes one PNG (base64, no data-URL prefix) and returns the server's view of
    /// the stored signature, including its id.</summary>
    public async Task<RemoteSignature> CreateAsync(string pngBase64, string name, string source, CancellationToken ct = default)
    {
        // Status 0 marks a failure raised before anything was sent.
        if (string.IsNullOrWhiteSpace(pngBase64))
            throw new SignApiException("That signature couldn't be uploaded.", 0);

        var payload = new CreateRequest { Name = name, Source = source, PngBase64 = pngBase64 };
        using var req = await BuildRequestAsync(HttpMethod.Post, SignaturesPath, ct).ConfigureAwait(false);
        req.Content = JsonContent(payload);
        var response = await SendAsync<CreateResponse>(req, ct).ConfigureAwait(false);
        var signature = response?.Signature;
        // A success response without an id is treated as a failure, since the caller needs the id
        // to mark the local entry uploaded.
        if (signature == null || string.IsNullOrWhiteSpace(signature.Id))
            throw new SignApiException("That signature couldn't be saved to your account. Please try again.", 0);
        return signature;
    }

    /// <summary>
    /// Removes one signature upstream. The server's 404 ("already gone") counts as success:
    /// the caller is converging the remote set toward "this id shouldn't be there", and a
    /// row that was already deleted - by another device, or by an earlier interrupted attempt
    /// - has reached that state.
    /// </summary>
    public async Task DeleteAsync(string remoteId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return;
        // A blank id returns early above; the token is fetched here, per request, so a long
        // pagination run gets a current one.
        using var req = await BuildRequestAsync(HttpMethod.Delete, SignaturesPath + "?id=" + Uri.EscapeDataString(remoteId), ct).ConfigureAwait(false);
        try
        {
            await SendAsync<OkResponse>(req, ct).ConfigureAwait(false);
        }
        catch (SignApiException ex) when (ex.StatusCode == 404)
        {
            // Already gone: no-op.
        }
    }

    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        // A provider that returns blank makes the call fail with status 0 before any network
        // traffic.
        var token = await _tokenProvider(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            throw new SignApiException("Please sign in to sync your signatures.", 0);
        var req = new HttpRequestMessage(method, Origin + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }

    private static HttpContent JsonContent<T>(T value)
        => new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    private async Task<T?> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);

        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty success body yields default, so callers must handle a null response.
        if (string.IsNullOrWhiteSpace(raw))
            return default;
        return JsonSerializer.Deserialize<T>(raw, JsonOptions);
    }

    private static async Task<SignApiException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string? serverError = null;
        try
        {
            // The server's error body is best-effort: an unreadable or non-JSON body leaves
            // serverError null and the status-based message still applies.
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var err = JsonSerializer.Deserialize<ApiError>(raw, JsonOptions);
                serverError = err?.Error;
            }
        }
        catch
        {
        }

        var msg = resp.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Please sign in to sync your signatures.",
            System.Net.HttpStatusCode.Forbidden => "Please verify your email, then try again.",
            System.Net.HttpStatusCode.NotFound => "That signature is no longer available.",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "That signature is too large to sync.",
            _ => "Couldn't sync your signatures. Please try again.",
        };
        // The numeric status is kept so callers can branch on it, as DeleteAsync does for 404.
        return new SignApiException(msg, (int)resp.StatusCode, serverError);
    }
}

/// <summary>A signature as the sync server reports it.</summary>
public sealed class RemoteSignature
{
    [JsonPropertyName("name")] public string? Name { get; set; }

    [JsonPropertyName("source")] public string? Source { get; set; }

    [JsonPropertyName("created_at")] public long CreatedAt { get; set; }

    [JsonPropertyName("data_url")] public string? DataUrl { get; set; }

    [JsonPropertyName("id")] public string Id { get; set; } = "";
}
