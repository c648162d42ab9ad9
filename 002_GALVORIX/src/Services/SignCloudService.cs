/*
 * Holds the JSON models for a signing service's session list, session events, account preferences
 * and API errors, plus a converter that turns mixed timestamp formats into Unix seconds.
 * SignSessionSocket is the live channel for one session. It authenticates either with a freshly
 * minted ticket sent as a subprotocol or with a key in the query. It reads whole text messages,
 * decodes each into a typed event and raises a callback. After a drop it redials with jittered
 * backoff until the session turns terminal, the socket is disposed or the attempt limit runs out.
 * Callers subscribe to the events, call ConnectAsync once, and stop it with MarkTerminalFromPoll
 * or DisposeAsync.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.WebSockets;

namespace GALVORIX.Services;

public sealed class SignFieldValidation
{
    [JsonPropertyName("pattern")] public string? Pattern { get; set; }
    [JsonPropertyName("minLen")] public int? MinLen { get; set; }
    [JsonPropertyName("maxLen")] public int? MaxLen { get; set; }
}

public sealed class FlexibleEpochConverter : JsonConverter<long?>
{
    /// <summary>
    /// Never throws on odd input: nulls, blank strings, unparseable text and non-scalar tokens all
    /// become null, so one bad timestamp leaves the rest of the record intact.
    /// </summary>
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                // TryGetInt64 fails for fractional or out-of-range numbers, which fall back to a
                // truncating double cast; for example, 1.5e12 becomes 1_500_000_000_000 and then
                // 1_500_000_000.
                if (reader.TryGetInt64(out var value))
                    return NormalizeToSeconds(value);
                return NormalizeToSeconds((long)reader.GetDouble());
            case JsonTokenType.String:
                var raw = reader.GetString();
                if (string.IsNullOrWhiteSpace(raw)) return null;
                    // Numeric strings go through the same normalisation as numbers, parsed with
                    // the invariant culture so the host locale cannot change the result.
                    if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var parsedInt))
                    return NormalizeToSeconds(parsedInt);
                        // AssumeUniversal treats date text without an offset as UTC, so the epoch
                        // value does not depend on the machine's time zone.
                        if (DateTimeOffset.TryParse(raw,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var parsedDate))
                        return parsedDate.ToUnixTimeSeconds();
                return null;
            default:
                // Skip moves past a whole object or array so the reader ends on the value's last
                // token, as a converter must.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        // Values are written back as plain numbers in seconds, not in whatever shape they arrived
        // in.
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }

    /// <summary>
    /// Treats any value above 100_000_000_000 as milliseconds: 150_000_000_000 becomes 150_000_000,
    /// while 99_999 passes through unchanged.
    /// </summary>
    private static long NormalizeToSeconds(long value)
        => value > 100_000_000_000L ? value / 1000L : value;
}

public sealed class SessionListResponse
{
    [JsonPropertyName("sessions")] public List<SessionListItem>? Sessions { get; set; }
    [JsonPropertyName("items")] public List<SessionListItem>? Items { get; set; }
    [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    /// <summary>
    /// Accepts either list key and prefers "sessions" when both are present. Returns an empty array
    /// when neither is present, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<SessionListItem> All => Sessions ?? Items ?? (IReadOnlyList<SessionListItem>)Array.Empty<SessionListItem>();
}

public sealed class SessionListItem
{
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("document_id")] public string? DocumentId { get; set; }
    [JsonPropertyName("filename")] public string? Filename { get; set; }
    [JsonPropertyName("send_method")] public string? SendMethod { get; set; }
    [JsonPropertyName("recipient_identifier")] public string? RecipientIdentifier { get; set; }
    [JsonPropertyName("signer_name")] public string? SignerName { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("created_at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? CreatedAt { get; set; }
    [JsonPropertyName("opened_at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? OpenedAt { get; set; }
    [JsonPropertyName("signed_at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? SignedAt { get; set; }
    [JsonPropertyName("cancelled_at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? CancelledAt { get; set; }
    [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? ExpiresAt { get; set; }
    [JsonPropertyName("has_download")] public bool? HasDownload { get; set; }
    [JsonPropertyName("signed_download_url")] public string? SignedDownloadUrl { get; set; }
}

public sealed class AccountPrefs
{
    /// <summary>
    /// The initializer stays in effect when the property is missing from the JSON, so an absent
    /// field reads as true.
    /// </summary>
    [JsonPropertyName("save_signed_to_cloud")] public bool SaveSignedToCloud { get; set; } = true;
}

public sealed class SessionEventsResponse
{
    [JsonPropertyName("events")] public List<SessionEvent>? Events { get; set; }
}

public sealed class SignApiException : Exception
{
    public int StatusCode { get; }
    public string? ServerError { get; }
    public string? RequestId { get; }

    /// <summary>
    /// A StatusCode of 0 is the default when the caller supplies no HTTP status.
    /// </summary>
    public SignApiException(string message, int statusCode = 0, string? serverError = null, string? requestId = null)
        : base(message)
    {
        StatusCode = statusCode;
        ServerError = serverError;
        RequestId = requestId;
    }
}

/// <summary>
/// WebSocket channel for a sign session, connected as the sender.
/// </summary>
/// <remarks>
/// Events are surfaced as typed callbacks. The supervisor uses
/// <see cref="IsSuccess"/> + <see cref="MarkTerminalFromPoll"/> to
/// reconcile with the polled session status. After a drop the channel
/// reconnects with backoff, minting a fresh ticket on each dial, until
/// the session is terminal or the attempt limit is reached.
/// </remarks>
public sealed class SignSessionSocket : IAsyncDisposable
{
    private const string Subprotocol = "galvorix.sign.v1";
    /// <summary>
    /// Consecutive failed dials allowed before Closed is raised; a server ready event resets the
    /// count.
    /// </summary>
    private const int MaxReconnectAttempts = 6;
    private readonly string _wsBaseUrl;
    private readonly string _channelKey;
    /// <summary>
    /// When null, every dial uses the legacy role/key query instead of a ticket.
    /// </summary>
    private readonly Func<CancellationToken, Task<WsTicket?>>? _ticketProvider;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The socket currently in use. It is swapped to null by whichever path tears it down, so the
    /// other paths see no socket.
    /// </summary>
    private ClientWebSocket? _ws;
    private Task? _receiveLoop;
    /// <summary>
    /// Counts dials since the last ready event and drives both the backoff length and the give-up
    /// check.
    /// </summary>
    private int _reconnectAttempts;
    /// <summary>
    /// Set by signed/ended events or by the poller; once true, drops raise Closed instead of
    /// redialling.
    /// </summary>
    private bool _terminal;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// All events are raised from the receive loop, which runs on a thread-pool task, so UI
    /// handlers must marshal back themselves.
    /// </summary>
    public event Action<IReadOnlyList<string>>? Ready;
    public event Action? SignerJoined;
    public event Action? Opened;
    public event Action<IReadOnlyList<StrokePoint>>? StrokePreview;
    public event Action? Signed;
    public event Action? SignerLeft;
    public event Action<string?>? Ended;
    public event Action<string?>? ProtocolError;
    public event Action<string?>? Closed;

    public SignSessionSocket(string wsBaseUrl, string channelKey,
        Func<CancellationToken, Task<WsTicket?>>? ticketProvider = null)
    {
        if (string.IsNullOrWhiteSpace(wsBaseUrl))
            throw new ArgumentException("ws_url required", nameof(wsBaseUrl));
        _wsBaseUrl = wsBaseUrl;
        // A null key becomes empty, so the legacy query then carries an empty key value.
        _channelKey = channelKey ?? "";
        _ticketProvider = ticketProvider;
    }

    public async Task ConnectAsync()
    {
        // _started is never cleared, so a socket that has closed cannot be started again; a new
        // instance is needed.
        if (_started || _disposed) return;
        _started = true;
        await DialAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Open one WebSocket and start consuming. Mints a fresh WS ticket at
    /// dial time and authenticates via the <c>Sec-WebSocket-Protocol</c>
    /// header. The legacy <c>key=</c> query is sent only if no ticket
    /// could be obtained.
    /// </summary>
    /// <remarks>
    /// Never throws — we own every dial path. The receive loop catches
    /// its own errors and calls <see cref="OnDropAsync"/> which
    /// triggers reconnect with backoff.
    /// </remarks>
    private async Task DialAsync()
    {
        if (_disposed || _cts.IsCancellationRequested) return;

        var ws = new ClientWebSocket();
        try
        {
            // Mint a fresh ticket each dial, before opening the WS.
            WsTicket? tk = null;
            if (_ticketProvider is not null)
            {
                // Cancellation here means the socket is being disposed, so the dial ends without
                // scheduling a reconnect.
                try { tk = await _ticketProvider(_cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { ws.Dispose(); return; }
                catch (Exception ex)
                {
                    // A failed mint is logged and the dial continues on the legacy query path
                    // instead of failing.
                    DiagnosticLogBuffer.Shared.Warn("sign-session",
                        $"ws_ticket_mint_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
                    tk = null;
                }
            }

            Uri uri;
            if (tk is not null && !string.IsNullOrEmpty(tk.Ticket))
            {
                // The ticket's own WsUrl, when present, overrides the base URL. The ticket rides
                // in a second subprotocol entry prefixed with "ticket." next to the protocol name.
                uri = new Uri(!string.IsNullOrWhiteSpace(tk.WsUrl) ? tk.WsUrl! : _wsBaseUrl);
                ws.Options.AddSubProtocol(Subprotocol);
                ws.Options.AddSubProtocol($"ticket.{tk.Ticket}");
            }
            else
            {
                // No ticket: fall back to the legacy role/key query.
                var sep = _wsBaseUrl.Contains('?') ? '&' : '?';
                // The separator keeps a base URL that already has a query string valid by
                // appending with '&' instead of starting a second '?'.
                uri = new Uri($"{_wsBaseUrl}{sep}role=sender&key={Uri.EscapeDataString(_channelKey)}");
            }

            await ws.ConnectAsync(uri, _cts.Token).ConfigureAwait(false);
            // No synthetic "opened" event — wait for the server to send its
            // `event: ready`, which Dispatch handles.
            _ws = ws;
            // _ws is assigned before the loop starts because ReceiveLoopAsync reads _ws once on
            // entry.
            _receiveLoop = Task.Run(ReceiveLoopAsync);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means disposal, so the new socket is released and nothing is retried.
            ws.Dispose();
        }
        catch (WebSocketException wse) when (IsConflict(wse))
        {
            // On a conflict the new socket and any socket still held in _ws are both closed before
            // a normal backoff reconnect.
            ws.Dispose();
            await CloseAndDisposeCurrentAsync().ConfigureAwait(false);
            await ScheduleReconnectAsync("conflict").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other connect failure counts as one reconnect attempt and goes through the same
            // backoff.
            ws.Dispose();
            _ws = null;
            await ScheduleReconnectAsync(ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Detection is by message text only: any message containing "409", or "Conflict" in any letter
    /// case, is treated as a conflict.
    /// </summary>
    internal static bool IsConflict(WebSocketException wse)
        => wse.Message.Contains("409", StringComparison.Ordinal)
            || wse.Message.Contains("Conflict", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Called from the poller when the session reaches a terminal status.
    /// Suppresses further close/reconnect cycles.
    /// </summary>
    public void MarkTerminalFromPoll()
    {
        // If a signed or ended event already set _terminal, this returns without touching the
        // socket.
        if (_terminal) return;
        _terminal = true;
        // Setting _terminal before aborting means the receive loop's drop handling raises Closed
        // instead of scheduling a redial.
        var ws = _ws;
        _ws = null;
        if (ws is not null)
        {
            try { ws.Abort(); } catch { }
            try { ws.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Send the polite "I'm cancelling" envelope. Best effort — if the socket
    /// is already gone we don't retry; polling will reconcile.
    /// </summary>
    public async Task SendCancelAsync()
    {
        // Only an open socket is written to; send errors are swallowed, and nothing is queued for
        // a later connection.
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes("{\"type\":\"cancel\"}");
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // Captured once, so later nulling of _ws by other paths does not swap the socket under
        // this loop.
        var ws = _ws!;
        var buffer = new byte[16 * 1024];
        var sb = new StringBuilder();
        try
        {
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                sb.Clear();
                WebSocketReceiveResult result;
                do
                {
                    // Messages larger than the 16 KB buffer arrive in several chunks, which are
                    // appended until EndOfMessage.
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                    // A close frame from the server counts as a drop and carries its description
                    // as the reason.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await OnDropAsync(result.CloseStatusDescription).ConfigureAwait(false);
                        return;
                    }
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);

                // Dispatch runs synchronously here, so a slow event handler delays reading the
                // next message.
                Dispatch(sb.ToString());
            }
            // The loop also exits when the socket leaves the Open state without a close frame;
            // that is reported as a drop unless the channel is cancelled or terminal.
            if (!_cts.IsCancellationRequested && !_terminal)
                await OnDropAsync(null).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await OnDropAsync(ex.Message).ConfigureAwait(false);
        }
    }

    private async Task OnDropAsync(string? reason)
    {
        // The old socket is always torn down first, so a redial never overlaps a live connection.
        await CloseAndDisposeCurrentAsync().ConfigureAwait(false);
        if (_disposed || _cts.IsCancellationRequested || _terminal)
        {
            // Closed is raised only for a terminal session; after disposal or cancellation the
            // channel stops silently.
            if (_terminal) Closed?.Invoke(reason);
            return;
        }

        await ScheduleReconnectAsync(reason).ConfigureAwait(false);
    }

    private async Task CloseAndDisposeCurrentAsync()
    {
        var ws = _ws;
        _ws = null;
        if (ws is null) return;
        try
        {
            // The close handshake is tried only in states that allow it and is capped at 2
            // seconds; any failure falls back to Abort.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "reconnect", closeCts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            try { ws.Abort(); } catch { }
        }
        finally
        {
            try { ws.Dispose(); } catch { }
        }
    }

    private async Task ScheduleReconnectAsync(string? reason)
    {
        // The same guards are checked again after the delay, because disposal or a terminal status
        // can arrive while waiting.
        if (_disposed || _cts.IsCancellationRequested || _terminal) return;
        // Once six attempts have passed without a ready event, Closed carries the last failure
        // reason and dialling stops.
        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            Closed?.Invoke(reason);
            return;
        }
        _reconnectAttempts++;
        var delay = BackoffDelay(_reconnectAttempts);
        try { await Task.Delay(delay, _cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (_disposed || _cts.IsCancellationRequested || _terminal) return;
        await DialAsync().ConfigureAwait(false);
    }

    internal static TimeSpan BackoffDelay(int attempt)
    {
        // This is full jitter. The cap is 2^(attempt-1) seconds, limited to 30, and the actual
        // wait is random below it with a floor of 0.25 s. Attempt 1 waits up to 1 s, attempt 4 up
        // to 8 s, and attempt 6 up to 30 s instead of 32.
        var seconds = Math.Min(Math.Pow(2, attempt - 1), 30);
        return TimeSpan.FromSeconds(Math.Max(Random.Shared.NextDouble() * seconds, 0.25));
    }

    private void Dispatch(string json)
    {
        // Unknown or malformed messages decode to null and are dropped without any event.
        var ev = Decode(json);
        switch (ev)
        {
            case null: return;
            case SigningEvent.Opened:
                Opened?.Invoke();
                break;
            case SigningEvent.StrokePreviewEvent p:
                StrokePreview?.Invoke(p.Points);
                break;
            case SigningEvent.Signed:
                // Terminal is set before the callback, so handlers already see a terminal state
                // and a following drop raises Closed.
                MarkTerminal();
                Signed?.Invoke();
                break;
            case SigningEvent.Ready r:
                // Server emitted `event: ready` — the socket is fully
                // attached. Reset the reconnect counter and notify.
                _reconnectAttempts = 0;
                // Only the ready event resets the counter; a bare TCP/WebSocket connect does not.
                Ready?.Invoke(r.Roles);
                break;
            case SigningEvent.SignerJoined:
                SignerJoined?.Invoke();
                break;
            case SigningEvent.SignerLeft:
                SignerLeft?.Invoke();
                break;
            case SigningEvent.Ended e:
                MarkTerminal();
                Ended?.Invoke(e.Reason);
                break;
            case SigningEvent.ProtocolError pe:
                ProtocolError?.Invoke(pe.Error);
                break;
        }
    }

    internal static SigningEvent? Decode(string json)
    {
        try
        {
            // Any parse failure, a root that is not an object, or a missing or non-string "type"
            // yields null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return null;
            var type = typeEl.GetString();
            switch (type)
            {
                case "opened":
                    return SigningEvent.Opened.Instance;
                case "stroke_preview":
                    return new SigningEvent.StrokePreviewEvent(ParseStrokes(root));
                case "signed":
                    return SigningEvent.Signed.Instance;
                case "system":
                    // System messages carry their subtype in "event". Peer join and leave are
                    // mapped only when "role" is "signer" in any letter case; other roles decode
                    // to null. "expired" maps to Ended with an optional reason.
                    return root.TryGetProperty("event", out var evEl) && evEl.ValueKind == JsonValueKind.String
                        ? evEl.GetString() switch
                        {
                            "ready" => new SigningEvent.Ready(ParseRoles(root)),
                            "peer_joined" when RoleIs(root, "signer") => SigningEvent.SignerJoined.Instance,
                            "peer_left" when RoleIs(root, "signer") => SigningEvent.SignerLeft.Instance,
                            "expired" => new SigningEvent.Ended(root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null),
                            "error" => new SigningEvent.ProtocolError(root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null),
                            _ => null
                        }
                        : null;
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Success means a signed event, or an Ended event whose reason is "completed" in any letter
    /// case; any other ending, or a null reason, is not success.
    /// </summary>
    internal static bool IsSuccess(SigningEvent? ev) =>
        ev is SigningEvent.Signed || (ev is SigningEvent.Ended en && string.Equals(en.Reason, "completed", StringComparison.OrdinalIgnoreCase));

    private void MarkTerminal()
    {
        _terminal = true;
    }

    private static bool RoleIs(JsonElement root, string role)
        => root.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String
           && string.Equals(r.GetString(), role, StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> ParseRoles(JsonElement root)
    {
        var list = new List<string>();
        // A missing or non-array "roles" gives an empty list; non-string and empty entries are
        // skipped.
        if (root.TryGetProperty("roles", out var rolesEl) && rolesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in rolesEl.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrEmpty(s)) list.Add(s!);
                }
            }
        }
        return list;
    }

    private static IReadOnlyList<StrokePoint> ParseStrokes(JsonElement root)
    {
        var list = new List<StrokePoint>();
        if (root.TryGetProperty("strokes", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // A missing coordinate drops just that point. A present non-number value makes
                // TryGetDouble throw, which Decode's catch turns into a null event for the whole
                // message.
                var x = el.TryGetProperty("x", out var xe) && xe.TryGetDouble(out var xv) ? xv : double.NaN;
                var y = el.TryGetProperty("y", out var ye) && ye.TryGetDouble(out var yv) ? yv : double.NaN;
                // Coordinates are clamped into the unit square, so (1.4, -0.2) becomes (1, 0).
                if (!double.IsNaN(x) && !double.IsNaN(y))
                    list.Add(new StrokePoint(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1)));
            }
        }
        return list;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first stops pending receives, backoff delays and dials before the socket is
        // closed.
        try { _cts.Cancel(); } catch { }
        var ws = _ws;
        if (ws is not null)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            ws.Dispose();
        }
        // The receive loop is awaited before _cts is disposed so that it never touches a disposed
        // token source; its errors are ignored.
        try { if (_receiveLoop is not null) await _receiveLoop.ConfigureAwait(false); } catch { }
        _cts.Dispose();
    }
}
