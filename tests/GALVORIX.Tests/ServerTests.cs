/*
 * Each test gets its own local server, started in InitializeAsync and disposed in DisposeAsync.
 * _http is the clients' HttpClient, sent to that server's origin by ToLocalServer, while _outside
 * is a plain client that posts to the URL the server returns. The scan test waits for the socket's
 * Uploaded event, then checks the session status and that the download equals the posted bytes;
 * the signature test creates, lists, deletes and lists again.
 */
using System.Net.Http.Json;
using GALVORIX.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>
/// The program's own cloud clients against the local server (stubs/GalvorixServer), started on a
/// free loopback port. The clients' requests go to that port; the phone calls the link the server
/// handed out.
/// </summary>
public sealed class ServerTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound on the wait for the upload event, so a lost event fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private WebApplication _server = null!;
    private string _origin = "";
    private HttpClient _http = null!;
    private readonly HttpClient _outside = new();

    public async Task InitializeAsync()
    {
        _origin = $"http://localhost:{FreePort()}";
        _server = await StartLocalServerAsync(_origin);
        _http = new HttpClient(new ToLocalServer(_origin));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        _outside.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task ScanFromPhone_PhoneUploads_ProgramDownloadsTheSameBytes()
    {
        // The token function returns a fixed account id, so both clients act as one account.
        var client = new ScanSessionClient(_ => Task.FromResult("account-a"), _http);
        var created = await client.CreateSessionAsync();
        await using var socket = new ScanSessionSocket(created.WsUrl, created.ChannelKey);
        var uploaded = new TaskCompletionSource<(string DocumentId, string? Sha256)>();
        // TrySetResult ignores any later event once the first upload has been recorded.
        socket.Uploaded += (id, sha) => uploaded.TrySetResult((id, sha));
        await socket.ConnectAsync();

        var scan = OnePagePdf();
        (await _outside.PostAsync(created.ScanUrl, new ByteArrayContent(scan))).EnsureSuccessStatusCode();
        var (documentId, sha256) = await uploaded.Task.WaitAsync(Wait);

        Assert.Equal("uploaded", (await client.GetStatusAsync(created.SessionId)).Status);
        Assert.Equal(scan, await client.DownloadDocumentAsync(documentId, sha256));
    }

    [Fact]
    public async Task SignatureSync_PostedSignatureIsListedUntilDeleted()
    {
        var client = new SignatureSyncClient(_ => Task.FromResult("account-a"), _http);
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAwS2OUAAAAABJRU5ErkJggg==";
        var created = await client.CreateAsync(png, "Ada", "drawn");

        // The listing returns the posted base64 with a PNG data URL prefix.
        Assert.Contains(await client.ListAllAsync(), s => s.Id == created.Id && s.DataUrl == "data:image/png;base64," + png);
        await client.DeleteAsync(created.Id);
        Assert.DoesNotContain(await client.ListAllAsync(), s => s.Id == created.Id);
    }

}
