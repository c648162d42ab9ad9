using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Services;

/// <summary>
/// WebSocket subscription to a scan session, joined as the host.
///
/// Inbound frames are routed by their <c>type</c> field:
/// <list type="bullet">
///   <item><description><c>opened</c> → <see cref="Opened"/>.</description></item>
///   <item><description><c>uploaded</c> → <see cref="Uploaded"/> with the document id
///   and the SHA-256 sent with it.</description></item>
///   <item><description><c>system{event=expired}</c> → <see cref="Ended"/>.</description></item>
/// </list>
/// </summary>
public sealed class ScanSessionSocket : System.IAsyncDisposable
{
    private readonly Uri _uri;
    private ClientWebSocket? _ws;
    private Task? _receiveLoop;
    private bool _disposed;

    /// <summary>The session reported that it opened.</summary>
    public event System.Action? Opened;
    /// <summary>The paired phone uploaded a scan.</summary>
    public event System.Action<string, string?>? Uploaded;
    /// <summary>The session expired.</summary>
    public event System.Action<string?>? Ended;
    /// <summary>The link closed or errored.</summary>
    public event System.Action<string?>? Closed;

    private readonly CancellationTokenSource _cts = new();

    public ScanSessionSocket(string wsBaseUrl, string channelKey)
    {
        if (string.IsNullOrWhiteSpace(wsBaseUrl))
        {
            throw new System.ArgumentException("ws_url required", nameof(wsBaseUrl));
        }
        char sep = wsBaseUrl.Contains('?') ? '&' : '?';
        _uri = new Uri($"{wsBaseUrl}{sep}role=host&key={Uri.EscapeDataString(channelKey ?? "")}");
    }

    public async Task ConnectAsync()
    {
        if (_ws != null || _disposed) return;
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(_uri, _cts.Token).ConfigureAwait(false);
            _ws = ws;
            _receiveLoop = Task.Run(ReceiveLoopAsync);
        }
        catch (System.Exception ex)
        {
            ws.Dispose();
            Closed?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Tells the phone that the user backed out.
    /// </summary>
    public async Task SendCancelAsync()
    {
        ClientWebSocket? ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes("{\"type\":\"cancel\"}");
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token)
                .ConfigureAwait(false);
        }
        catch { /* No-op; caller tears the socket down anyway. */ }
    }

    private async Task ReceiveLoopAsync()
    {
        ClientWebSocket ws = _ws!;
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
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Closed?.Invoke(result.CloseStatusDescription);
                        return;
                    }
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                Dispatch(sb.ToString());
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation.
        }
        catch (System.Exception ex)
        {
            Closed?.Invoke(ex.Message);
        }
    }

    private void Dispatch(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("type", out JsonElement typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return;
            }
            switch (typeElement.GetString())
            {
                case "opened":
                    Opened?.Invoke();
                    break;
                case "uploaded":
                    if (root.TryGetProperty("document_id", out JsonElement docEl)
                        && docEl.ValueKind == JsonValueKind.String
                        && docEl.GetString() is { Length: > 0 } docId)
                    {
                        string? sha = root.TryGetProperty("sha256", out JsonElement shaEl)
                            && shaEl.ValueKind == JsonValueKind.String
                            ? shaEl.GetString()
                            : null;
                        Uploaded?.Invoke(docId, sha);
                    }
                    break;
                case "system":
                    HandleSystem(root);
                    break;
            }
        }
        catch { /* No-op; malformed frame ignored. */ }
    }

    private void HandleSystem(JsonElement root)
    {
        if (!root.TryGetProperty("event", out JsonElement ev) || ev.ValueKind != JsonValueKind.String)
        {
            return;
        }
        if (ev.GetString() == "expired")
        {
            string? reason = root.TryGetProperty("reason", out JsonElement r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()
                : null;
            Ended?.Invoke(reason);
        }
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { /* No-op. */ }
        ClientWebSocket? ws = _ws;
        if (ws != null)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch { /* No-op. */ }
            ws.Dispose();
        }
        try
        {
            if (_receiveLoop != null) await _receiveLoop.ConfigureAwait(false);
        }
        catch { /* No-op. */ }
        _cts.Dispose();
    }
}
