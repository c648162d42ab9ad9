using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALVORIX.Services;

namespace GALVORIX.Teams;

/// <summary>
/// Client for the teams endpoints (<c>/api/teams/…</c>): the account's teams and invitations,
/// team administration, and the Team Library's folders and documents. Every call carries the
/// account's BAS session token as a Bearer header, read through the injected accessor at request
/// time so a long session never sends a stale one.
///
/// Failures come back as <see cref="TeamsApiException"/> with the HTTP status and the server's
/// error code, so callers can tell a read-only team or a full library from a plain refusal.
/// </summary>
public sealed class TeamsApiClient
{
    /// <summary>
    /// Every request URL is this origin plus a path built below, unless GALVORIX_TEAMS_URL names
    /// another absolute http or https origin.
    /// </summary>
    private const string DefaultOrigin = "https://teams.example";
    private const string OriginOverrideVariable = "GALVORIX_TEAMS_URL";
    private const string TeamsPath = "/api/teams";

    private readonly Func<CancellationToken, Task<string?>> _basAccessor;
    private readonly HttpClient _http;
    private readonly string _origin;

    public TeamsApiClient(Func<CancellationToken, Task<string?>> basAccessor, HttpClient http)
    {
        _basAccessor = basAccessor ?? throw new ArgumentNullException(nameof(basAccessor));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _origin = ServerAddress.Resolve(OriginOverrideVariable, DefaultOrigin);
    }

    /// <summary>
    /// The text to show for a failed teams call: the exception's own words for a teams refusal,
    /// a connection line for a network failure, and a generic line for anything else.
    /// </summary>
    public static string MessageFor(Exception ex) => ex switch
    {
        TeamsApiException api => api.Message,
        OperationCanceledException => "That took too long. Please try again.",
        HttpRequestException => "Couldn't reach your team. Check your connection and try again.",
        _ => "Something went wrong. Please try again.",
    };

    // MARK: - Teams and invitations

    public async Task<TeamsIndex> ListTeamsAsync(CancellationToken ct = default)
        => await SendAsync<TeamsIndex>(HttpMethod.Get, TeamsPath, null, ct).ConfigureAwait(false) ?? new TeamsIndex();

    public async Task<Team> AcceptInvitationAsync(string teamId, string memberId, CancellationToken ct = default)
    {
        var detail = await SendAsync<TeamDetail>(HttpMethod.Post,
            $"{TeamPath(teamId)}/members/{Escape(memberId)}/accept", null, ct).ConfigureAwait(false);
        // A success reply without a team is a failure: the caller selects the joined team by id.
        return detail?.Team is { Id.Length: > 0 } team
            ? team
            : throw new TeamsApiException("Couldn't join that team. Please try again.");
    }

    public async Task<TeamDetail> TeamAsync(string teamId, CancellationToken ct = default)
        => await SendAsync<TeamDetail>(HttpMethod.Get, TeamPath(teamId), null, ct).ConfigureAwait(false)
           ?? throw new TeamsApiException("Couldn't read that team. Please try again.");

    /// <summary>A null argument leaves that part of the team as it is.</summary>
    public Task UpdateTeamAsync(string teamId, string? name, bool? adminsHaveOversight, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>();
        if (name is not null) body["name"] = name;
        if (adminsHaveOversight is { } oversight) body["admins_have_oversight"] = oversight;
        return SendAsync<JsonElement>(HttpMethod.Patch, TeamPath(teamId), Json(body), ct);
    }

    public Task InviteAsync(string teamId, string email, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{TeamPath(teamId)}/invitations",
            Json(new Dictionary<string, object?> { ["email"] = email }), ct);

    public Task RemoveMemberAsync(string teamId, string memberId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{TeamPath(teamId)}/members/{Escape(memberId)}", null, ct);

    public Task SetRoleAsync(string teamId, string memberId, TeamRole role, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{TeamPath(teamId)}/members/{Escape(memberId)}",
            Json(new Dictionary<string, object?> { ["role"] = role.Wire() }), ct);

    public Task LeaveAsync(string teamId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{TeamPath(teamId)}/leave", null, ct);

    public Task ClaimDomainAsync(string teamId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{TeamPath(teamId)}/domain", null, ct);

    public Task ReleaseDomainAsync(string teamId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{TeamPath(teamId)}/domain", null, ct);

    public Task SetSeatsAsync(string teamId, int seats, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Put, $"{TeamPath(teamId)}/seats",
            Json(new Dictionary<string, object?> { ["seats"] = seats }), ct);

    public async Task<string> BillingPortalUrlAsync(string teamId, CancellationToken ct = default)
    {
        var reply = await SendAsync<UrlReply>(HttpMethod.Post, $"{TeamPath(teamId)}/billing-portal", null, ct)
            .ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(reply?.Url)
            ? throw new TeamsApiException("Couldn't open billing. Please try again.")
            : reply!.Url!;
    }

    public Task SetPrefsAsync(string teamId, TeamPrefs prefs, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Put, $"{TeamPath(teamId)}/prefs", Json(prefs), ct);

    // MARK: - Library

    /// <summary>One screen of the library: the root when folderId is null.</summary>
    public async Task<TeamLibraryPage> LibraryAsync(string teamId, string? folderId, CancellationToken ct = default)
    {
        var path = $"{TeamPath(teamId)}/library";
        if (!string.IsNullOrEmpty(folderId)) path += "?folder_id=" + Escape(folderId);
        return await SendAsync<TeamLibraryPage>(HttpMethod.Get, path, null, ct).ConfigureAwait(false)
               ?? new TeamLibraryPage();
    }

    /// <summary>Every folder of the library this member can see, wherever it sits.</summary>
    public async Task<IReadOnlyList<TeamFolder>> FoldersAsync(string teamId, CancellationToken ct = default)
    {
        var reply = await SendAsync<TeamLibraryPage>(HttpMethod.Get, $"{TeamPath(teamId)}/folders", null, ct)
            .ConfigureAwait(false);
        return reply?.Folders ?? [];
    }

    public async Task<TeamFolder> CreateFolderAsync(string teamId, string name, string? parentId, CancellationToken ct = default)
    {
        var reply = await SendAsync<FolderReply>(HttpMethod.Post, $"{TeamPath(teamId)}/folders",
            Json(new Dictionary<string, object?> { ["name"] = name, ["parent_id"] = parentId }), ct).ConfigureAwait(false);
        return reply?.Folder ?? throw new TeamsApiException("Couldn't create that folder. Please try again.");
    }

    /// <summary>
    /// Changes what the body names: "name", "parent_id" (null moves the folder to the library's
    /// root) or "permission".
    /// </summary>
    public Task UpdateFolderAsync(string teamId, string folderId, IReadOnlyDictionary<string, object?> changes,
        CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{TeamPath(teamId)}/folders/{Escape(folderId)}", Json(changes), ct);

    public Task DeleteFolderAsync(string teamId, string folderId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{TeamPath(teamId)}/folders/{Escape(folderId)}", null, ct);

    /// <summary>Adds a PDF to the library, in folderId or at the root.</summary>
    public async Task<TeamDocument> UploadAsync(string teamId, string? folderId, byte[] pdf, string filename,
        int pageCount, IReadOnlyDictionary<string, string>? extras = null, CancellationToken ct = default)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(folderId)) fields["folder_id"] = folderId;
        if (extras is not null)
            foreach (var kv in extras) fields[kv.Key] = kv.Value;
        var reply = await SendAsync<DocumentReply>(HttpMethod.Post, $"{TeamPath(teamId)}/documents",
            Multipart(pdf, filename, pageCount, fields), ct).ConfigureAwait(false);
        // A success reply without a document id is a failure: the caller links the open document
        // by that id.
        return reply?.Document is { Id.Length: > 0 } document
            ? document
            : throw new TeamsApiException("Couldn't add that to the team library. Please try again.");
    }

    /// <summary>Replaces the PDF bytes of a library document.</summary>
    public async Task<TeamDocument?> ReplaceDocumentAsync(string teamId, string documentId, byte[] pdf,
        string filename, int pageCount, CancellationToken ct = default)
    {
        var reply = await SendAsync<DocumentReply>(HttpMethod.Put, $"{TeamPath(teamId)}/documents/{Escape(documentId)}",
            Multipart(pdf, filename, pageCount, null), ct).ConfigureAwait(false);
        return reply?.Document;
    }

    /// <summary>
    /// Changes what the body names: "filename", "folder_id" (null moves the document to the
    /// library's root) or "permission".
    /// </summary>
    public Task UpdateDocumentAsync(string teamId, string documentId, IReadOnlyDictionary<string, object?> changes,
        CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{TeamPath(teamId)}/documents/{Escape(documentId)}", Json(changes), ct);

    public Task DeleteDocumentAsync(string teamId, string documentId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{TeamPath(teamId)}/documents/{Escape(documentId)}", null, ct);

    /// <summary>The document's PDF bytes.</summary>
    public async Task<byte[]> DocumentBytesAsync(string teamId, string documentId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get,
            $"{TeamPath(teamId)}/documents/{Escape(documentId)}/download", ct).ConfigureAwait(false);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return bytes.Length > 0
            ? bytes
            : throw new TeamsApiException("That document is empty.", (int)resp.StatusCode);
    }

    // MARK: - Transport

    private static string TeamPath(string teamId) => $"{TeamsPath}/{Escape(teamId)}";

    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        var token = await _basAccessor(ct).ConfigureAwait(false);
        // Without a session nothing is sent. The call fails as not signed in, which the store
        // treats the same as being signed out.
        if (string.IsNullOrWhiteSpace(token))
            throw new TeamsApiException("Please sign in to use your team library.", 401);
        var req = new HttpRequestMessage(method, _origin + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }

    /// <summary>
    /// Case-insensitive reads tolerate server casing. Writes keep nulls, because a null
    /// parent_id or folder_id is how a move to the library's root is said.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static HttpContent Json<T>(T value)
        => new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    private static HttpContent Multipart(byte[] pdf, string filename, int pageCount,
        IReadOnlyDictionary<string, string>? extras)
    {
        // A fresh random boundary per request keeps it from colliding with bytes inside the PDF.
        var boundary = "----galvorix-" + Guid.NewGuid().ToString("N");
        var content = new ByteArrayContent(TeamsMultipart.Build(boundary, pdf, filename, pageCount, extras));
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        return content;
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var req = await BuildRequestAsync(method, path, ct).ConfigureAwait(false);
        req.Content = content;
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A blank body returns default, so callers handle a null reply.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private static async Task<TeamsApiException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string? code = null;
        string? serverError = null;
        // Reading or parsing the error body may fail; the status-based message is still produced.
        try
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                var error = JsonSerializer.Deserialize<ApiError>(body, JsonOptions);
                // The code may come under its own key or as the error itself.
                code = error?.Code ?? error?.Error;
                serverError = error?.Message ?? error?.Error;
            }
        }
        catch { /* an unreadable error body falls back to the generic status message */ }

        var message = code switch
        {
            "team_not_serving" => "This team library is read only now. You can still open and download what is in it.",
            "library_full" => "The team library is full. Add seats or remove documents to make room.",
            _ => resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Please sign in to use your team library.",
                HttpStatusCode.PaymentRequired => "This team's plan needs attention. Ask the owner to check billing.",
                HttpStatusCode.Forbidden => "You don't have permission to do that in this team.",
                HttpStatusCode.NotFound => "That is no longer in the team library.",
                HttpStatusCode.Conflict => "That can't be done right now. Refresh and try again.",
                HttpStatusCode.RequestEntityTooLarge => "That file is too large for the team library.",
                _ => "Couldn't reach your team. Please try again.",
            },
        };
        return new TeamsApiException(message, (int)resp.StatusCode, code, serverError);
    }

    // MARK: - Wire models

    private sealed class ApiError
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    private sealed class UrlReply { [JsonPropertyName("url")] public string? Url { get; set; } }
    private sealed class FolderReply { [JsonPropertyName("folder")] public TeamFolder? Folder { get; set; } }
    private sealed class DocumentReply { [JsonPropertyName("document")] public TeamDocument? Document { get; set; } }
}
