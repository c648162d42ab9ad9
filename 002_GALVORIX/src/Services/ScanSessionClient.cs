using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Services;

/// <summary>
/// HTTP client for the scan-session and document endpoints under
/// <c>/api/galvorix/</c>. Requests carry the user's bearer token; without
/// one a <see cref="SignApiException"/> asks the user to sign in.
///
/// Every non-2xx response is lifted into a <see cref="SignApiException"/>
/// carrying a friendly message plus the raw server error string for
/// diagnostics.
/// </summary>
public sealed class ScanSessionClient
{
    // GALVORIX_SCAN_URL (an absolute http or https URL) points it at another server.
    private static readonly string Origin = ServerAddress.Resolve("GALVORIX_SCAN_URL", "https://scan.example");
    private const string SessionsPath = "/api/galvorix/scan-sessions";
    private const string DocumentsPath = "/api/galvorix/documents";

    private readonly HttpClient _http;
    private readonly System.Func<CancellationToken, Task<string>> _tokenProvider;

    public ScanSessionClient(
        System.Func<CancellationToken, Task<string>> tokenProvider,
        HttpClient? http = null)
    {
        _tokenProvider = tokenProvider ?? throw new System.ArgumentNullException(nameof(tokenProvider));
        _http = http ?? new HttpClient();
    }

    /// <summary>Opens a new scan session for a user-initiated Send to phone.</summary>
    public async Task<CreateScanSessionResult> CreateSessionAsync(CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Post, SessionsPath, ct).ConfigureAwait(false);
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        return await SendAsync<CreateScanSessionResult>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't start the scan. Please try again.");
    }

    public async Task<ScanSessionStatus> GetStatusAsync(string sessionId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(
            HttpMethod.Get,
            $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}",
            ct).ConfigureAwait(false);
        return await SendAsync<ScanSessionStatus>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't check the scan status.");
    }

    public async Task CancelAsync(string sessionId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(
            HttpMethod.Delete,
            $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}",
            ct).ConfigureAwait(false);
        await SendAsync<OkResponse>(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the stored scan document and returns its raw bytes,
    /// after checking them against the expected SHA-256.
    /// </summary>
    public async Task<byte[]> DownloadDocumentAsync(
        string documentId,
        string? expectedSha256 = null,
        CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(
            HttpMethod.Get,
            $"{DocumentsPath}/{Uri.EscapeDataString(documentId)}",
            ct).ConfigureAwait(false);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
        }
        byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (!PdfHash.VerifyDownloaded(bytes, expectedSha256))
        {
            throw new SignApiException("Your scan didn't come through cleanly. Please try again.");
        }
        return bytes;
    }

    // MARK: helpers

    private async Task<HttpRequestMessage> BuildRequestAsync(
        HttpMethod method, string path, CancellationToken ct)
    {
        string token = await _tokenProvider(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new SignApiException("Please sign in to scan from your phone.");
        }
        var req = new HttpRequestMessage(method, Origin + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
        }
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body)) return default;
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private static async Task<SignApiException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string? serverError = null;
        try
        {
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                var parsed = JsonSerializer.Deserialize<ApiError>(body, JsonOptions);
                serverError = parsed?.Error;
            }
        }
        catch { /* no-op */ }
        string friendly = resp.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Please sign in to scan from your phone.",
            System.Net.HttpStatusCode.Forbidden    => "Please verify your email, then try again.",
            System.Net.HttpStatusCode.NotFound     => "That scan is no longer available.",
            System.Net.HttpStatusCode.Conflict     => "That scan can't be changed now.",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "That scan is too large.",
            _ => "Something went wrong. Please try again.",
        };
        return new SignApiException(friendly, (int)resp.StatusCode, serverError);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class OkResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }
    }

    private sealed class ApiError
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
