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

namespace GALVORIX.Services;

/// <summary>
/// Client for the hosted send-to-sign service: uploads the finished PDF, creates, reads,
/// cancels and reminds signing sessions, downloads the completed document and keeps the
/// account's preferences.
/// </summary>
public sealed class SignSessionClient
{
    // The service origin and its API routes.
    // GALVORIX_SIGNING_URL (an absolute http or https URL) points it at another server.
    private static readonly string Origin = ServerAddress.Resolve("GALVORIX_SIGNING_URL", "https://signing.example");
    /// <summary>
    /// Paths are appended to Origin verbatim; identifiers placed after them are escaped at each
    /// call.
    /// </summary>
    private const string DocumentsPath = "/api/galvorix/documents";
    private const string SessionsPath = "/api/galvorix/sign-sessions";
    private const string PrefsPath = "/api/galvorix/prefs";

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string?>> _tokenProvider;

    /// <summary>When the just-landed access grant was stamped through
    /// <see cref="MarkGrantJustLanded"/>; while that moment is recent,
    /// <see cref="BuildRequestAsync"/> carries the grant-poll header. Null until then.</summary>
    private DateTimeOffset? _grantLandedAt;

    /// <param name="tokenProvider">Supplies the account bearer for every request.</param>
    /// <param name="http">Optional shared client.</param>
    public SignSessionClient(Func<CancellationToken, Task<string?>> tokenProvider, HttpClient? http = null)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        // A client passed in is used as is; otherwise one is created for this instance.
        _http = http ?? new HttpClient();
    }

    /// <summary>
    /// Stamps the moment the just-landed access grant arrived, so subsequent requests carry the
    /// grant-poll header while that stamp is recent.</summary>
    internal void MarkGrantJustLanded() => _grantLandedAt = DateTimeOffset.UtcNow;

    // MARK: - Upload

    /// <summary>
    /// Sends the document bytes as multipart/form-data and returns the stored document's id.
    /// The caller hands over the finished PDF bytes along with the filename and page count.
    /// </summary>
    public async Task<string> UploadDocumentAsync(byte[] pdfBytes, string filename,
        int pageCount, CancellationToken ct = default)
    {
        // Empty input is rejected before any token is fetched or request is built.
        if (pdfBytes is null || pdfBytes.Length <= 0)
            throw new SignApiException("There's nothing to send yet.", 0, null);

        // A fresh random boundary per request keeps it from colliding with bytes inside the PDF.
        var boundary = "----galvorix-" + Guid.NewGuid().ToString("N");
        var multipart = SignWire.BuildDocumentsMultipart(boundary, pdfBytes, filename, pageCount);

        using var content = new ByteArrayContent(multipart);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        // The boundary parameter must match the one written into the body, or the server cannot
        // split the parts.
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));

        using var req = await BuildRequestAsync(HttpMethod.Post, DocumentsPath, ct).ConfigureAwait(false);
        req.Content = content;

        var response = await SendAsync<UploadResponse>(req, ct).ConfigureAwait(false);
        // A success reply without a document id is turned into an error, so callers always get a
        // non-blank id.
        var id = response?.Document?.Id;

        return string.IsNullOrWhiteSpace(id)
            ? throw new SignApiException("Couldn't prepare the document. Please try again.", 0, null)
            : id!;
    }

    // MARK: - Sessions

    /// <summary>
    /// Creates the signing request for a previously uploaded document with the given fields,
    /// send method, optional recipient identifier and recipients.
    /// </summary>
    public async Task<CreateSessionResult> CreateSessionAsync(
        string documentId,
        IReadOnlyList<SignField> fields,
        string sendMethod = "qr",
        string? recipientIdentifier = null,
        IReadOnlyList<Recipient>? recipients = null,
        CancellationToken ct = default)
    {
        var payload = new CreateRequest
        {
            DocumentId = documentId,
            Fields = fields,
            SendMethod = sendMethod,
            RecipientIdentifier = recipientIdentifier,
            Recipients = recipients,
        };
        using var req = await BuildRequestAsync(HttpMethod.Post, SessionsPath, ct).ConfigureAwait(false);
        req.Content = JsonContent(payload);

        // A blank success body deserializes to null and is reported as a failure rather than
        // returned.
        return await SendAsync<CreateSessionResult>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't create the signing request. Please try again.", 0, null);
    }

    /// <summary>Reads a signing session's status.</summary>
    public async Task<SessionStatus> GetStatusAsync(string sessionId, CancellationToken ct = default)
    {
        // The session id is escaped so slashes or query characters in it cannot change the route.
        using var req = await BuildRequestAsync(HttpMethod.Get, $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}", ct).ConfigureAwait(false);
        return await SendAsync<SessionStatus>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't check the signing status.", 0, null);
    }

    /// <summary>
    /// Downloads the completed PDF through the <c>download=1</c> query. A body that fails the
    /// check against <paramref name="expectedSha256"/> throws.
    /// </summary>
    public async Task<byte[]> DownloadSignedAsync(string sessionId, string? expectedSha256 = null, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get, $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}?download=1", ct).ConfigureAwait(false);
        // Headers are read first so a failed status is turned into an exception before the body is
        // read.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);

        // The whole body is buffered, as the hash check needs every byte before anything is
        // returned.
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        // A wrong hash means a corrupt or substituted document — it must never be opened.
        if (!PdfHash.VerifyDownloaded(bytes, expectedSha256))
            throw new SignApiException("The completed document didn't download cleanly. Tap Try again.", 0, null);

        return bytes;
    }

    /// <summary>
    /// Cancels a session. Failure is deliberately thrown, not suppressed: the caller must
    /// distinguish "stopped" from "couldn't stop".
    /// </summary>
    public async Task CancelAsync(string sessionId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Delete, $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}", ct).ConfigureAwait(false);
        // A successful reply's content is not inspected; only the status decides success.
        await SendAsync<OkResponse>(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels a session and reports the outcome rather than throwing; cancellation of the
    /// token still propagates.
    /// </summary>
    public async Task<CancelOutcome> CancelWithOutcomeAsync(string sessionId,
        CancellationToken ct = default)
    {
        try
        {
            // Only a thrown SignApiException carries a status code; any other failure is reported
            // as a transport error.
            await CancelAsync(sessionId, ct).ConfigureAwait(false);
            return CancelOutcome.Cancelled;
        }
        catch (SignApiException ex)
        {
            // Status 0 is the code this client gives its own local errors, such as a missing token
            // or empty reply.
            return ex.StatusCode switch
            {
                404 => CancelOutcome.NotFound,
                409 => CancelOutcome.AlreadySigned,
                // 0 is transport failure or cancellation: worth another attempt.
                _ => CancelOutcome.TransportError,
            };
        }
        catch (OperationCanceledException)
        {
            // Shutdown must never masquerade as a failed removal.
            throw;
        }
        catch
        {
            // Any other exception type, such as a network error, is treated as retryable.
            return CancelOutcome.TransportError;
        }
    }

    /// <summary>
    /// Mints a WebSocket ticket for a session.
    /// </summary>
    /// <remarks>
    /// Best-effort: any failure other than cancellation answers null, as does a reply without
    /// a ticket. Cancellation still propagates.
    /// </remarks>
    public async Task<WsTicket?> MintWsTicketAsync(string sessionId, CancellationToken ct = default)
    {
        try
        {
            using var req = await BuildRequestAsync(
                HttpMethod.Post,
                                $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}/ws-ticket",
                ct).ConfigureAwait(false);

            var ticket = await SendAsync<WsTicket>(req, ct).ConfigureAwait(false);
            // A reply without a ticket string is reported the same as a failure, as null.
            return !string.IsNullOrEmpty(ticket?.Ticket) ? ticket : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the catch-all so it is never reported as a missing
            // ticket.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the server to send the recipient of a session a fresh invite.
    /// </summary>
    public async Task<RemindResult> RemindAsync(string sessionId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(
            HttpMethod.Post,
                        $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}/remind",
            ct).ConfigureAwait(false);

        return await SendAsync<RemindResult>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't send the invite again. Please try again.", 0, null);
    }

    /// <summary>Pages through the user's own sessions; the limit is clamped to 1–100.</summary>
    public async Task<SessionListResponse> ListSessionsAsync(int limit = 25, string? cursor = null,
        string? status = null, CancellationToken ct = default)
    {
        // The limit is clamped here so out-of-range values still make a valid request.
        var query = $"?limit={Math.Clamp(limit, 1, 100)}";
        if (!string.IsNullOrWhiteSpace(cursor)) query += "&cursor=" + Uri.EscapeDataString(cursor);
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);

        using var req = await BuildRequestAsync(HttpMethod.Get, SessionsPath + query, ct).ConfigureAwait(false);
        return await SendAsync<SessionListResponse>(req, ct).ConfigureAwait(false)
            ?? throw new SignApiException("Couldn't load your signing requests.", 0, null);
    }

    /// <summary>
    /// The session's events. A failed request throws; an empty or undecodable body simply
    /// yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SessionEvent>> GetEventsAsync(string sessionId,
        CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(
            HttpMethod.Get,
                        $"{SessionsPath}/{Uri.EscapeDataString(sessionId)}/events",
            ct).ConfigureAwait(false);

        // Sent directly rather than through SendAsync so the body can be parsed by the tolerant
        // ParseEvents.
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
        return ParseEvents(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>The parse, split out so the tolerance is testable without HTTP. Null or
    /// undecodable bodies are simply no events.</summary>
    internal static IReadOnlyList<SessionEvent> ParseEvents(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return Array.Empty<SessionEvent>();
        try
        {
            // The real wrapper object, or a bare array from anything that drops it.
            if (body.TrimStart().StartsWith('['))
                return JsonSerializer.Deserialize<List<SessionEvent>>(body, JsonOptions) ?? (IReadOnlyList<SessionEvent>)Array.Empty<SessionEvent>();

            return JsonSerializer.Deserialize<SessionEventsResponse>(body, JsonOptions)?.Events
                ?? (IReadOnlyList<SessionEvent>)Array.Empty<SessionEvent>();
        }
        catch (JsonException)
        {
            return Array.Empty<SessionEvent>();
        }
    }

    // MARK: - Account preferences

    /// <summary>Reads the account's preferences; an empty reply yields the defaults.</summary>
    public async Task<AccountPrefs> GetPrefsAsync(CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get, PrefsPath, ct).ConfigureAwait(false);
        // An empty success body gives default preferences instead of an error.
        return await SendAsync<AccountPrefs>(req, ct).ConfigureAwait(false) ?? new AccountPrefs();
    }

    /// <summary>Writes the account's preferences.</summary>
    public async Task SetPrefsAsync(bool saveSignedToCloud, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Put, PrefsPath, ct).ConfigureAwait(false);
        req.Content = JsonContent(new AccountPrefs { SaveSignedToCloud = saveSignedToCloud });
        await SendAsync<AccountPrefs>(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the PDF bytes of an existing stored document with the current local draft.
    /// </summary>
    public async Task UpdateDocumentAsync(string documentId, byte[] pdfBytes, string filename,
        int pageCount, CancellationToken ct = default)
    {
        // A blank id is rejected locally so it never builds a request against the collection path.
        if (string.IsNullOrWhiteSpace(documentId))
            throw new SignApiException("That document is no longer available.", 0, null);
        if (pdfBytes is null || pdfBytes.Length <= 0)
            throw new SignApiException("There's nothing to save yet.", 0, null);

        var boundary = "----galvorix-" + Guid.NewGuid().ToString("N");
        var multipart = SignWire.BuildDocumentsMultipart(boundary, pdfBytes, filename, pageCount);

        using var content = new ByteArrayContent(multipart);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType.Parameters.Add(
            new NameValueHeaderValue("boundary", boundary));

        using var req = await BuildRequestAsync(
            HttpMethod.Put,
            $"{DocumentsPath}/{Uri.EscapeDataString(documentId)}",
            ct).ConfigureAwait(false);
        req.Content = content;

        await SendAsync<UploadResponse>(req, ct).ConfigureAwait(false);
    }

    // MARK: - Transport

    /// <summary>
    /// Builds a request carrying the account's bearer token — and, while a just-landed access
    /// grant is recent (see <see cref="MarkGrantJustLanded"/>), the grant-poll header.
    /// </summary>
    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path,
        CancellationToken ct)
    {
        var token = await _tokenProvider(ct).ConfigureAwait(false);
        // Without a token, no request is built or sent; the user is asked to sign in.
        if (string.IsNullOrWhiteSpace(token))
            throw new SignApiException("Please sign in to send a document for signature.", 0, null);

        var req = new HttpRequestMessage(method, Origin + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The poll header is added only while the grant stamp is judged fresh; before any stamp it
        // is null.
        if (GALVORIX.Onboarding.DemoSendAccess.GrantIsFresh(_grantLandedAt, DateTimeOffset.UtcNow))
            req.Headers.TryAddWithoutValidation("X-Bravely-Activation-Poll", "1");
        return req;
    }

    /// <summary>
    /// Case-insensitive reads tolerate server casing; null properties are omitted when writing, so
    /// optional recipient fields are not sent.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static HttpContent JsonContent<T>(T value) =>
        new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    private async Task<T?> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A blank body returns default, which is null for the reference reply types used here.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private static async Task<SignApiException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string? serverError = null;
        // Reading or parsing the error body may fail; the status-based message is still produced.
        try
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                var error = JsonSerializer.Deserialize<ApiError>(body, JsonOptions);
                serverError = error?.Error;
            }
        }
        catch { /* an unreadable error body falls back to the generic status message */ }

        var message = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Please sign in to send a document for signature.",
            HttpStatusCode.PaymentRequired => "An active plan is required for this. Choose a plan to continue.",
            HttpStatusCode.Forbidden => "Please verify your email, then try again.",
            HttpStatusCode.NotFound => "That signing request is no longer available.",
            HttpStatusCode.Conflict => "That request can't be changed now.",
            HttpStatusCode.RequestEntityTooLarge => "This document is too large to send.",
            _ => "Something went wrong. Please try again.",
        };

        // The CF-Ray header, when present, is carried with the exception for correlating with the
        // server.
        string? cfRay = null;
        try
        {
            if (resp.Headers.TryGetValues("CF-Ray", out var rays)) cfRay = string.Join(",", rays);
        }
        catch { /* best-effort correlator only */ }

        // The HTTP status is kept in the exception so callers such as the cancel outcome can
        // branch on it.
        return new SignApiException(message, (int)resp.StatusCode, serverError, cfRay);
    }

    // MARK: - Wire models

    private sealed class CreateRequest
    {
        [JsonPropertyName("document_id")] public string DocumentId { get; set; } = "";
        [JsonPropertyName("fields")] public IReadOnlyList<SignField> Fields { get; set; } = Array.Empty<SignField>();
        [JsonPropertyName("send_method")] public string SendMethod { get; set; } = "qr";
        [JsonPropertyName("recipient_identifier")] public string? RecipientIdentifier { get; set; }
        [JsonPropertyName("recipients")] public IReadOnlyList<Recipient>? Recipients { get; set; }
    }

    private sealed class UploadResponse { [JsonPropertyName("document")] public DocumentMeta? Document { get; set; } }
    private sealed class DocumentMeta { [JsonPropertyName("id")] public string? Id { get; set; } }
    private sealed class OkResponse { [JsonPropertyName("ok")] public bool Ok { get; set; } }
    private sealed class ApiError { [JsonPropertyName("error")] public string? Error { get; set; } }
}

/// <summary>A short-lived authorization to open one session's event WebSocket — wire DTO of
/// the <c>ws-ticket</c> endpoint.</summary>
public sealed class WsTicket
{
    [JsonPropertyName("ticket")] public string Ticket { get; set; } = "";
    [JsonPropertyName("ws_url")] public string? WsUrl { get; set; }
    /// <summary>
    /// Seconds until the ticket expires, as sent by the server; zero when the field is absent.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
}
