/*
 * Wraps the cloud scan-session HTTP endpoints: creating a session, reading its status, cancelling
 * it and downloading the resulting PDF. Each public method first builds its request in
 * BuildRequestAsync, which fetches the current session token and adds the bearer and
 * identification headers. JSON calls then go through SendAsync, which turns transport failures,
 * error statuses and unreadable bodies into ScanSessionException with a message from
 * FriendlyMessage. The download reads raw bytes itself but follows the same error mapping.
 * Cancellation requested by the caller passes through as OperationCanceledException instead of
 * being wrapped.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Services.Signing
{
    /// <summary>
    /// Thin client for the cloud scan-session endpoints (create, status, cancel, document download) — the desktop side of
    /// the cloud scanning feature.
    ///
    /// Every request sets <c>Authorization: Bearer {sessionToken}</c> from <c>ActivationService.Instance.GetSessionTokenAsync()</c>
    /// explicitly, together with the app/platform identification headers.
    /// </summary>
    public sealed class ScanSessionClient
    {
        private const string BaseUrl = "https://docs-cloud.example/api/galvorix";

        /// <summary>
        /// Case-insensitive matching binds camelCase server fields to PascalCase properties; null
        /// properties are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly HttpClient _http;

        public ScanSessionClient(HttpClient? http = null)
        {
            // With the default client, the 60-second timeout surfaces as a cancellation while the
            // caller's token is not cancelled, so the exception filters below report it as a
            // connection failure.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // JSON in/out; the bearer token is applied per request below (this client instance may be shared with another caller,
            // so it deliberately doesn't stamp Authorization onto DefaultRequestHeaders).
            if (!_http.DefaultRequestHeaders.Accept.IsReadOnly)
            {
                // The JSON Accept header applies to every request; DownloadDocumentAsync replaces
                // it on its own request.
                _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }
        }

        public async Task<CreateScanSessionResponse> CreateSessionAsync(CancellationToken ct = default)
        {
            using var req = await BuildRequestAsync(HttpMethod.Post, $"{BaseUrl}/scan-sessions", ct).ConfigureAwait(false);
            // The request type has no properties, so the body is always an empty JSON object.
            var bodyJson = JsonSerializer.Serialize(new CreateScanSessionRequest(), JsonOptions);
            req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            var result = await SendAsync<CreateScanSessionResponse>(req, "start scanning from your phone", ct).ConfigureAwait(false);
            // A success status without a session id is treated as a failure, because later status
            // and cancel calls need that id.
            if (result == null || string.IsNullOrWhiteSpace(result.SessionId))
            {
                throw new ScanSessionException("Couldn't start scanning. Please try again.");
            }
            return result;
        }

        public async Task<ScanSessionStatus> GetStatusAsync(string sessionId, CancellationToken ct = default)
        {
            using var req = await BuildRequestAsync(HttpMethod.Get, SessionUrl(sessionId), ct).ConfigureAwait(false);
            var result = await SendAsync<ScanSessionStatus>(req, "check the scan status", ct).ConfigureAwait(false);
            // An empty or literal null body gives a null result, which is reported as an
            // unreadable status.
            if (result == null) throw new ScanSessionException("Couldn't read the scan status. Please try again.");
            return result;
        }

        public async Task<byte[]> DownloadDocumentAsync(string documentId, CancellationToken ct = default)
        {
            var url = $"{BaseUrl}/documents/{Uri.EscapeDataString(documentId)}";
            using var req = await BuildRequestAsync(HttpMethod.Get, url, ct).ConfigureAwait(false);
            req.Headers.Accept.Clear();
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));

            HttpResponseMessage resp;
            try
            {
                // Reading headers only keeps SendAsync from buffering the PDF; the whole body is
                // read into memory once the status has been checked.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw new ScanSessionException($"Couldn't download the scanned document. Check your connection and try again.", inner: ex);
            }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // Error bodies are read as text only so that FriendlyMessage can use the
                    // server's error text.
                    var body = await SafeReadAsync(resp, ct).ConfigureAwait(false);
                    throw new ScanSessionException(FriendlyMessage("download the scanned document", (int)resp.StatusCode, body), (int)resp.StatusCode);
                }
                return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Cancels the session server-side. A 409 (session no longer cancellable) is tolerated rather than thrown.
        /// </summary>
        public async Task CancelAsync(string sessionId, CancellationToken ct = default)
        {
            using var req = await BuildRequestAsync(HttpMethod.Delete, SessionUrl(sessionId), ct).ConfigureAwait(false);
            // JsonDocument makes SendAsync discard the body. A 409 returns null silently, but any
            // other error status still throws.
            await SendAsync<JsonDocument>(req, "cancel the scan session", ct, allow409: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Escaping keeps an id containing '/' or '?' from changing the request path.
        /// </summary>
        private static string SessionUrl(string sessionId) => $"{BaseUrl}/scan-sessions/{Uri.EscapeDataString(sessionId)}";

        private static async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string url, CancellationToken ct)
        {
            // The caller's token is not passed to the token fetch, so cancellation only takes
            // effect once the request is sent.
            var token = await ActivationService.Instance.GetSessionTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                // A missing token is reported with status 401 before any network call, so callers
                // can treat it like a server rejection.
                throw new ScanSessionException("Sign in with your Lanvabex Account to scan from your phone.", 401);
            }
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-Lanvabex-App", "galvorix");
            req.Headers.TryAddWithoutValidation("X-Lanvabex-Platform", "windows");
            return req;
        }

        private async Task<T?> SendAsync<T>(HttpRequestMessage req, string action, CancellationToken ct, bool allow409 = false) where T : class
        {
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw new ScanSessionException($"Couldn't {action}. Check your connection and try again.", inner: ex);
            }
            using (resp)
            {
                // The body is read before the status check so that error responses can contribute
                // their own message; a failed read yields an empty string.
                var body = await SafeReadAsync(resp, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    if (allow409 && resp.StatusCode == System.Net.HttpStatusCode.Conflict) return null;
                    throw new ScanSessionException(FriendlyMessage(action, (int)resp.StatusCode, body), (int)resp.StatusCode);
                }
                // JsonDocument is used as the "no useful body" marker at the call site, so it is treated as absent too.
                if (typeof(T) == typeof(JsonDocument) || string.IsNullOrWhiteSpace(body)) return null;
                try
                {
                    // A JSON syntax error is wrapped with the response status, so callers can tell
                    // a bad body on a success status from a transport failure, which has status 0.
                    return JsonSerializer.Deserialize<T>(body, JsonOptions);
                }
                catch (JsonException ex)
                {
                    throw new ScanSessionException($"Couldn't read the server's response while trying to {action}.", (int)resp.StatusCode, ex);
                }
            }
        }

        private static async Task<string> SafeReadAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            // Any read failure is logged and turned into an empty string, so a bad body never
            // hides the status-based error message.
            try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("scan", "ScanSessionClient: response body read failed.", ex);
                return "";
            }
        }

        /// <summary>Plain-language message, using the server's own <c>{ "error": "..." }</c> body where applicable, else a
        /// status-family fallback.</summary>
        private static string FriendlyMessage(string action, int status, string body)
        {
            string? serverMessage = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    // A body that is not JSON, or has no error field, leaves serverMessage null,
                    // and the fixed text is used instead.
                    serverMessage = JsonSerializer.Deserialize<ApiError>(body, JsonOptions)?.Error;
                }
                catch { /* not JSON */ }
            }
            // Exact codes are checked before the 500-and-above arm. So a 402 with body
            // {"error":"Plan limit reached"} shows that text, while a 503 always gets the generic
            // retry message and the server text is ignored.
            return status switch
            {
                401 or 403 => "Sign in with your Lanvabex Account to scan from your phone.",
                404 => "That scan session is no longer available. Scanning isn't available on this account yet.",
                402 => serverMessage ?? $"Couldn't {action}. Please try again.",
                409 => serverMessage ?? "That scan session can no longer be changed.",
                413 => "That scan is too large to upload.",
                var s when s >= 500 => $"Couldn't {action} right now. Please try again in a minute.",
                _ => serverMessage ?? $"Couldn't {action}. Please try again.",
            };
        }
    }

    /// <summary>Raised by <see cref="ScanSessionClient"/> with a user-presentable message and the HTTP status if there was one
    /// (0 for a transport failure before a response existed).</summary>
    public sealed class ScanSessionException : Exception
    {
        /// <summary>
        /// 0 means no response existed; 401 is also used when no session token was available.
        /// </summary>
        public int StatusCode { get; }

        public ScanSessionException(string message, int statusCode = 0, System.Exception? inner = null) : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>Body for <c>POST /scan-sessions</c> - an empty JSON object.</summary>
    public sealed class CreateScanSessionRequest { }
}
