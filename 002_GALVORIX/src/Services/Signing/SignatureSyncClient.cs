/*
 * Talks to the cloud signature endpoint over REST: it lists signatures page by page, uploads one
 * PNG as base64 JSON, and deletes one by id. Each public call builds its request through
 * BuildRequestAsync, which attaches a bearer session token and returns null when there is none.
 * The public methods turn that null into an empty list, null or false without contacting the
 * server. Every request then goes through SendAsync, which turns transport failures, error
 * statuses and unparseable bodies into SignatureSyncException and deserializes successful bodies
 * into small private response types mirroring the server's snake_case JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;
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
    /// Thrown on any failed sync request so the caller can surface the server's
    /// human-readable reason instead of silently dropping the error.
    /// <see cref="StatusCode"/> is 0 for transport failures (never reached the server).
    /// </summary>
    public sealed class SignatureSyncException : Exception
    {
        /// <summary>0 = couldn't reach the server (offline / DNS / timeout); else the HTTP status.</summary>
        public int StatusCode { get; }

        /// <summary>Creates a new signature sync exception.</summary>
        public SignatureSyncException(string message, int statusCode, Exception? inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Desktop client for GALVORIX's signature sync (<c>/api/galvorix/signatures</c>).
    /// Pure REST — no controller logic here. Authenticates with the on-demand session token
    /// and uses <see cref="HttpClient"/>.
    /// </summary>
    public sealed class SignatureSyncClient
    {
        /// <summary>
        /// Shared by reads and writes: case-insensitive reads tolerate casing beyond the explicit
        /// JsonPropertyName mappings, and null properties are dropped when writing, so an upload
        /// with no name or source omits those keys entirely.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        /// <summary>
        /// Sent as the limit query parameter on every list request.
        /// </summary>
        private const int PageLimit = 200;

        /// <summary>
        /// Used for every request; a caller-supplied client also gets its default Accept header
        /// changed by the constructor.
        /// </summary>
        private readonly HttpClient _http;

        public SignatureSyncClient(HttpClient? http = null)
        {
            // The 60-second timeout applies only to the client created here; a caller-supplied
            // client keeps its own timeout.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            if (!_http.DefaultRequestHeaders.Accept.IsReadOnly)
            {
                _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }
        }

        /// <summary>GET every signature, following the server's keyset cursor until exhausted.</summary>
        public async Task<IReadOnlyList<RemoteSignature>> ListAllAsync(CancellationToken ct = default)
        {
            var all = new List<RemoteSignature>();
            // Null requests the first page; afterwards it holds the server's next_cursor.
            string? cursor = null;
            // Paging stops when the cursor runs out or at least 5000 rows are held, checked after
            // each page: with full 200-row pages, page 25 brings the count to 5000 and paging ends
            // even if a cursor remains.
            do
            {
                var url = $"{"https://sync.signing-service.example/api/galvorix/signatures"}?limit={PageLimit}";
                if (!string.IsNullOrWhiteSpace(cursor))
                {
                    // The cursor is escaped because it is server-provided text placed into a query
                    // string.
                    url += "&cursor=" + Uri.EscapeDataString(cursor);
                }

                using var req = await BuildRequestAsync(HttpMethod.Get, url, ct).ConfigureAwait(false);
                // No session token: pages already collected are discarded and an empty list is
                // returned, so a token lost mid-listing yields nothing rather than a partial list.
                if (req is null)
                {
                    return Array.Empty<RemoteSignature>();
                }
                var response = await SendAsync<ListResponse>(req, "load your signatures", ct).ConfigureAwait(false);
                if (response?.Signatures is not null)
                {
                    all.AddRange(response.Signatures);
                }
                // A null response (empty body) or a blank next_cursor ends paging; the ! is only
                // reached when response is non-null, because a null response makes the condition
                // true.
                cursor = string.IsNullOrWhiteSpace(response?.NextCursor) ? null : response!.NextCursor;
            } while (cursor is not null && all.Count < 5000);
            return all;
        }

        /// <summary>POST a new signature (PNG bytes → base64). Returns the created row, or null if signed out.</summary>
        public async Task<RemoteSignature?> UploadAsync(byte[] pngBytes, string? name, string? source, CancellationToken ct = default)
        {
            // An empty or null image is rejected locally without touching the network.
            if (pngBytes is null || pngBytes.Length == 0)
            {
                return null;
            }
            using var req = await BuildRequestAsync(HttpMethod.Post, "https://sync.signing-service.example/api/galvorix/signatures", ct).ConfigureAwait(false);
            if (req is null)
            {
                // Null here means no session token, as opposed to the server answering without a
                // signature.
                return null;
            }

            // Blank name or source becomes null so that, with WhenWritingNull, the key is left out
            // of the JSON instead of being sent as whitespace.
            var payload = new UploadRequest
            {
                Name = string.IsNullOrWhiteSpace(name) ? null : name,
                Source = string.IsNullOrWhiteSpace(source) ? null : source,
                PngBase64 = Convert.ToBase64String(pngBytes),
            };
            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            var response = await SendAsync<UploadResponse>(req, "save your signature", ct).ConfigureAwait(false);
            // Null when the body was empty or had no signature object.
            return response?.Signature;
        }

        /// <summary>DELETE one signature by id. Returns true on success.</summary>
        public async Task<bool> DeleteAsync(string remoteId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(remoteId))
            {
                return false;
            }
            var url = "https://sync.signing-service.example/api/galvorix/signatures" + "?id=" + Uri.EscapeDataString(remoteId);
            using var req = await BuildRequestAsync(HttpMethod.Delete, url, ct).ConfigureAwait(false);
            if (req is null)
            {
                return false;
            }
            // 404 is tolerated: the row is already gone (or never existed), which is the goal.
            await SendAsync<DeleteResponse>(req, "remove your signature", ct, allow404: true).ConfigureAwait(false);
            // True covers both a successful delete and a tolerated 404; any other failure has
            // already thrown SignatureSyncException.
            return true;
        }

        /// <summary>
        /// Builds an authenticated request, or null when signed out. Uses on-demand
        /// session token retrieval.
        /// </summary>
        private static async Task<HttpRequestMessage?> BuildRequestAsync(HttpMethod method, string url, CancellationToken ct)
        {
            // The token is fetched for every request and not cached here, so each page of a
            // listing reads it anew.
            var token = await ActivationService.Instance.GetSessionTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-Bravely-App", "galvorix");
            req.Headers.TryAddWithoutValidation("X-Bravely-Platform", "windows");
            return req;
        }

        /// <summary>
        /// Single send path: throws with status 0 for transport failures and with the HTTP status
        /// for error responses and parse failures; returns default for an empty success body or a
        /// tolerated 404.
        /// </summary>
        private async Task<T?> SendAsync<T>(HttpRequestMessage req, string action, CancellationToken ct, bool allow404 = false)
            where T : class
        {
            HttpResponseMessage resp;
            // The catch filter rethrows cancellation requested through ct unchanged; everything
            // else, including an HttpClient timeout surfacing as a cancellation while ct is not
            // cancelled, becomes a status 0 exception.
            try
            {
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw new SignatureSyncException("Couldn't " + action + ". Check your connection and try again.", 0, ex);
            }

            // Disposing resp here releases the response whichever branch returns or throws.
            using (resp)
            {
                string text;
                try
                {
                    // The body is read before the status check so error responses can supply a
                    // server message; a read failure is logged and treated as an empty body.
                    text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                }
                catch (Exception readEx)
                {
                    DiagnosticLogBuffer.Shared.Warn("sync", "SignatureSyncClient: response body read failed.", readEx);
                    text = "";
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // With allow404, a 404 gives the same result as an empty body instead of
                    // throwing.
                    if (allow404 && resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        return default;
                    }
                    string? serverMessage = null;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        try
                        {
                            // A body that isn't JSON, or lacks an error field, leaves
                            // serverMessage null and the generic message is used.
                            serverMessage = JsonSerializer.Deserialize<ApiError>(text, JsonOptions)?.Error;
                        }
                        catch
                        {
                            /* body wasn't our JSON envelope */
                        }
                    }
                    // For a 403 with body {"error":"Quota reached"} the message is "Quota
                    // reached"; with an HTML body it is "Couldn't save your signature. Please try
                    // again.", and StatusCode is 403 either way.
                    throw new SignatureSyncException(serverMessage ?? "Couldn't " + action + ". Please try again.", (int)resp.StatusCode);
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    return default;
                }
                try
                {
                    return JsonSerializer.Deserialize<T>(text, JsonOptions);
                }
                catch (JsonException parseEx)
                {
                    // Only JsonException is converted; the status is the success code, so callers
                    // can tell a malformed reply from a transport failure (status 0).
                    throw new SignatureSyncException("Couldn't read the server's response while trying to " + action + ".", (int)resp.StatusCode, parseEx);
                }
            }
        }

        // ── DTOs ──────────────────────────────────────────────────────────────
        public sealed class RemoteSignature
        {
            /// <summary>
            /// Defaults to empty so a row without an id still has a non-null string; the service
            /// treats blank ids as unusable.
            /// </summary>
            [JsonPropertyName("id")] public string Id { get; set; } = "";
            [JsonPropertyName("name")] public string? Name { get; set; }
            [JsonPropertyName("source")] public string? Source { get; set; }

            #pragma warning disable CS0649
            /// <summary>
            /// Filled only by deserialization; the service turns it into a number with
            /// ParseCreatedAt.
            /// </summary>
            [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
            [JsonPropertyName("data_url")] public string? DataUrl { get; set; } // "data:image/png;base64,..." on GET
            #pragma warning restore CS0649
        }

        private sealed class ListResponse
        {
            [JsonPropertyName("signatures")] public List<RemoteSignature>? Signatures { get; set; }
            /// <summary>
            /// Blank or absent ends ListAllAsync's paging.
            /// </summary>
            [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
        }

        private sealed class UploadRequest
        {
            [JsonPropertyName("name")] public string? Name { get; set; }
            [JsonPropertyName("source")] public string? Source { get; set; }
            [JsonPropertyName("png_base64")] public string PngBase64 { get; set; } = "";
        }

        private sealed class UploadResponse
        {
            [JsonPropertyName("signature")] public RemoteSignature? Signature { get; set; }
        }

        private sealed class DeleteResponse
        {
            #pragma warning disable CS0649
            /// <summary>
            /// Deserialized but not read by DeleteAsync, which relies on the status code alone.
            /// </summary>
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("id")] public string? Id { get; set; }
            #pragma warning restore CS0649
        }
    }
}
