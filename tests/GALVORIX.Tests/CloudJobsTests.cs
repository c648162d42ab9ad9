/*
 * Runs the cloud jobs (signing a team document, signing history, team administration, adding an
 * open document to a team, and the team library) against a local server that each test starts on
 * its own loopback port. InitializeAsync gives each test a fresh user home and a running server,
 * and points GALVORIX_TEAMS_URL at it. DisposeAsync shuts both down. SendAsync and ReadAsync call
 * the server directly with a bearer string to set up or check server state. The code under test is
 * reached through its view models and clients, whose requests ToLocalServer redirects to the same
 * origin. StartShellWithTeamAsync is the shared start for tests that need a signed-in shell with
 * one team loaded.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GALVORIX.Services;
using GALVORIX.Teams;
using GALVORIX.ViewModels;
using Microsoft.AspNetCore.Builder;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>
/// The cloud jobs through their own view models and the shell, against the local server
/// (stubs/GalvorixServer) on a free loopback port. The teams client follows GALVORIX_TEAMS_URL, so
/// these run alone (the shell tests' collection).
/// </summary>
[Collection(nameof(ShellTests))]
public sealed class CloudJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, which is why the null-forgiving
    /// initialiser is enough.
    /// </summary>
    private WebApplication _server = null!;
    /// <summary>
    /// Scheme, host and port of the running server: SendAsync prefixes every path with it, and
    /// ToLocalServer rewrites client requests onto it.
    /// </summary>
    private string _origin = "";
    /// <summary>
    /// Used both for bearer-authenticated API calls and for posting to sign links, which go out
    /// with no Authorization header.
    /// </summary>
    private readonly HttpClient _web = new();

    public async Task InitializeAsync()
    {
        // A new home per test means settings and account storage written by an earlier test are
        // not seen here.
        NewUserHome("galvorix-cloud-");
        // Port 0 in FreePort lets the operating system choose, so parallel runs on one machine do
        // not pick the same fixed port.
        _origin = $"http://localhost:{FreePort()}";
        _server = await StartLocalServerAsync(_origin);
        Environment.SetEnvironmentVariable("GALVORIX_TEAMS_URL", _origin);
    }

    public async Task DisposeAsync()
    {
        _web.Dispose();
        // Disposing the WebApplication stops the server, so the next test's InitializeAsync starts
        // a new one with empty state.
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task SendForSignature_TeamDocument_SignerSignsAndTheSignedCopyReturnsToTheLibrary()
    {
        // The bearer "account-a" here is the same string the session client below returns as its
        // token, so the uploader and the sender are one account.
        var teamId = await CreateTeamAsync("account-a", "a@example.com");
        // The file goes as a "file" part, with filename and page_count as separate form fields.
        var upload = new MultipartFormDataContent
        {
            { new ByteArrayContent(OnePagePdf()), "file", "contract.pdf" },
            { new StringContent("contract.pdf"), "filename" },
            { new StringContent("1"), "page_count" },
        };
        // This id ties the signing request to the library entry, which is where the signed copy is
        // later downloaded from.
        var documentId = (await ReadAsync(await SendAsync(HttpMethod.Post, $"/api/teams/{teamId}/documents", "account-a", upload)))
            .GetProperty("document").GetProperty("id").GetString()!;

        // Whatever host the client builds its URLs on, the ToLocalServer handler sends them to the
        // local origin.
        var client = new SignSessionClient(_ => Task.FromResult<string?>("account-a"), new HttpClient(new ToLocalServer(_origin)));
        // The field sits on page 1 at fractions of the page (left 0.1, top 0.8, width 0.5, height
        // 0.06). The trailing document id links the request to the team document.
        await using var send = new SendForSignatureViewModel(client, OnePagePdf(), "contract.pdf", 1,
            [new SignField { Page = 1, X = 0.1, Y = 0.8, W = 0.5, H = 0.06, Type = "signature" }], null, null, documentId);
        await send.StartAsync();
        // StartAsync has completed before IsLive is read, so the session already exists on the
        // server.
        Assert.True(send.IsLive);

        // Re-issued by email: the prior link's own cancel leaves the new link live.
        var firstLink = send.SignUrl;
        send.RecipientEmail = "ada@example.com";
        send.SendEmailCommand.Execute(null);
        // Up to 300 polls 50 ms apart, about 15 s, for the email send to report back.
        await Until(() => send.EmailNote is not null, tries: 300);
        Assert.NotEqual(firstLink, send.SignUrl);
        // The pause lets any late cancel of the first link reach the server before liveness is
        // checked a second time.
        await Task.Delay(300);
        Assert.True(send.IsLive);

        (await _web.PostAsJsonAsync(send.SignUrl, new { name = "Ada Lovelace" })).EnsureSuccessStatusCode();
        await Until(() => send.IsVerified, tries: 300);

        // The download goes through the team library endpoint, not the session, so a match shows
        // the signed copy replaced the library document.
        var signed = await (await SendAsync(HttpMethod.Get, $"/api/teams/{teamId}/documents/{documentId}/download", "account-a"))
            .Content.ReadAsByteArrayAsync();
        using var read = UglyToad.PdfPig.PdfDocument.Open(signed);
        Assert.Contains("Ada Lovelace", read.GetPage(1).Text);
    }

    [Fact]
    public async Task SigningHistory_ListsEachRequest_CancellingASignedOneReportsAlreadySigned()
    {
        // A separate bearer, "account-h", keeps this account's session list free of other tests'
        // requests.
        var client = new SignSessionClient(_ => Task.FromResult<string?>("account-h"), new HttpClient(new ToLocalServer(_origin)));
        var documentId = await client.UploadDocumentAsync(OnePagePdf(), "lease.pdf", 1);
        SignField[] fields = [new SignField { Page = 1, X = 0.1, Y = 0.8, W = 0.5, H = 0.06, Type = "signature" }];
        var signed = await client.CreateSessionAsync(documentId, fields);
        // Two sessions on one document: the first is signed below, the second is left waiting.
        var waiting = await client.CreateSessionAsync(documentId, fields);
        (await _web.PostAsJsonAsync(signed.SignUrl, new { name = "Ada Lovelace" })).EnsureSuccessStatusCode();

        // Cancelling a session that is already signed reports AlreadySigned instead of failing the
        // call.
        Assert.Equal(CancelOutcome.AlreadySigned, await client.CancelWithOutcomeAsync(signed.SessionId));
        Assert.Equal(CancelOutcome.Cancelled, await client.CancelWithOutcomeAsync(waiting.SessionId));

        var page = await client.ListSessionsAsync();
        Assert.Equal("signed", page.Sessions!.Single(s => s.SessionId == signed.SessionId).Status);
        Assert.Equal("cancelled", page.Sessions!.Single(s => s.SessionId == waiting.SessionId).Status);
        // Every listed session carries the filename of the document it was created from.
        Assert.All(page.Sessions!, s => Assert.Equal("lease.pdf", s.Filename));
    }

    [Fact]
    public async Task TeamAdministration_TeamsLoadWhenTheShellStarts_InviteThenMakeAdmin()
    {
        var (_, store, teamId) = await StartShellWithTeamAsync();

        // LoadAsync fills Members, so the invited entry can be looked up by email after
        // InviteAsync.
        var admin = new TeamAdminModel(store, teamId);
        await admin.LoadAsync();
        admin.InviteEmail = "bob@example.com";
        await admin.InviteAsync();
        Assert.Equal("Invitation sent to bob@example.com. It holds a seat for 14 days.", admin.Notice);

        // The member id comes from the model, and the accept call needs it in its path.
        var invited = admin.Members.Single(m => m.Email == "bob@example.com");
        (await SendAsync(HttpMethod.Post, $"/api/teams/{teamId}/members/{invited.Id}/accept", "bob")).EnsureSuccessStatusCode();
        // The model is reloaded to see the accepted member before the role change is sent.
        await admin.LoadAsync();
        await admin.SetRoleAsync(admin.Members.Single(m => m.Email == "bob@example.com"), TeamRole.Admin);

        // Loading again makes the assertion read the role as the server now holds it, not the
        // model's local copy.
        await admin.LoadAsync();
        Assert.Equal(TeamRole.Admin, admin.Members.Single(m => m.Email == "bob@example.com").Role);
    }

    [Fact]
    public async Task AddToTeam_OpenDocumentIsUploadedAndLinked()
    {
        var (shell, store, teamId) = await StartShellWithTeamAsync();
        var path = OnePagePdfFile();
        shell.OpenExternalFile(path);
        // Opening runs in the background, so the test polls until the viewer reports a document.
        await Until(() => shell.Viewer!.HasDocument, tries: 300);
        var viewer = shell.Viewer!;

        await TeamDocumentActions.AddAsync(viewer, store, store.Team(teamId)!);

        // The link is found by the viewer's DocId through ITeamDocumentSource, and it records
        // which team document this local copy became.
        var link = store.Link(((ITeamDocumentSource)viewer).DocId);
        Assert.NotNull(link);
        // The library is read with the shell's own session token, the account that owns the team.
        var library = await ReadAsync(await SendAsync(HttpMethod.Get, $"/api/teams/{teamId}/library", await TokenAsync(shell)));
        var listed = Assert.Single(library.GetProperty("documents").EnumerateArray());
        Assert.Equal(link!.DocumentId, listed.GetProperty("id").GetString());
        Assert.Equal(Path.GetFileName(path), listed.GetProperty("filename").GetString());
    }

    [Fact]
    public async Task TeamLibrary_CreatesAFolderInTheOpenFolder()
    {
        var (_, store, teamId) = await StartShellWithTeamAsync();
        var model = new TeamLibraryModel(store, teamId);
        await model.LoadAsync();
        await model.CreateFolderAsync("Contracts");
        // Opening the only folder makes it current, and a new folder starts with no entries.
        await model.OpenFolderAsync(Assert.Single(model.Folders));
        Assert.True(model.IsEmpty);

        // The padded name is trimmed, and the folder is made inside the open folder, so the
        // breadcrumb shows the parent.
        await model.CreateFolderAsync("  Invoices ");

        Assert.Equal("Created Invoices.", model.Notice);
        Assert.Equal(["Contracts"], model.Breadcrumb.Select(f => f.Name));
        Assert.Equal(["Invoices"], model.Folders.Select(f => f.Name));
    }

    [Fact]
    public async Task TeamLibrary_UploadsRenamesKeepingTheExtension_UpdateNowKeepsTheName()
    {
        var (shell, store, teamId) = await StartShellWithTeamAsync();
        var model = new TeamLibraryModel(store, teamId);
        await model.LoadAsync();
        await model.UploadAsync(OnePagePdf(), "Scan.pdf", 1);
        // The new name is given without an extension, and the model appends the existing ".pdf".
        await model.RenameAsync(Assert.Single(model.Documents), "Scan 2026");
        var listed = Assert.Single(model.Documents);
        Assert.Equal("Scan 2026.pdf", listed.Filename);

        // Opened from the library the way its window does, then written back with Update Now.
        var viewer = shell.Viewer!;
        // BytesAsync downloads the content and LinkFor supplies the team link, so the viewer knows
        // which library entry it holds.
        await viewer.OpenTeamDocumentAsync((await model.BytesAsync(listed))!, listed.DisplayName, model.LinkFor(listed));
        await TeamDocumentActions.UpdateAsync(viewer, store);
        Assert.Equal("Updated the copy in Acme.", viewer.StatusText);

        // Reloading from the server shows that writing the content back left the renamed filename
        // in place.
        await model.ReloadAsync();
        Assert.Equal("Scan 2026.pdf", Assert.Single(model.Documents).Filename);
    }

    /// <summary>Signs in behind the gate, makes a team on the website, and lets the shell load it
    /// when it routes again.</summary>
    private async Task<(MainWindowViewModel Shell, TeamsStore Store, string TeamId)> StartShellWithTeamAsync()
    {
        var shell = await GrantedAsync();
        await TeamsStore.Shared!.RefreshAsync(); // the first route's load, from before the team
        // The team is created with the shell's session token, so the shell's account owns it.
        var teamId = await CreateTeamAsync(await TokenAsync(shell), "owner@example.com");

        // A second InitializeAsync routes the shell again, which loads the store's teams now that
        // one exists.
        await shell.InitializeAsync();
        var store = TeamsStore.Shared!;
        await Until(() => store.HasTeams, tries: 300);
        return (shell, store, teamId);
    }

    /// <summary>
    /// Null-forgiving, since GrantedAsync has signed the account in.
    /// </summary>
    private static async Task<string> TokenAsync(MainWindowViewModel shell) => (await shell.Account!.GetSessionTokenAsync())!;

    /// <summary>
    /// The team is always named the same. The id is read from the response's team.id.
    /// </summary>
    private async Task<string> CreateTeamAsync(string bearer, string email) =>
        (await ReadAsync(await SendAsync(HttpMethod.Post, "/api/teams", bearer, JsonContent.Create(new { name = "Acme", email }))))
            .GetProperty("team").GetProperty("id").GetString()!;

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string bearer, HttpContent? body = null)
    {
        // Disposing the request also disposes the body content passed in, so a body cannot be
        // reused across calls.
        using var request = new HttpRequestMessage(method, _origin + path) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return await _web.SendAsync(request);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        // A failing status throws HttpRequestException here, before any attempt to parse the body
        // as JSON.
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }
}
