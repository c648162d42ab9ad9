using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GALVORIX.Teams;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>
/// The team library through the program's own TeamsStore, TeamLibraryModel and TeamsApiClient,
/// against a small teams server on a loopback HttpListener (GALVORIX_TEAMS_URL points the client
/// at it).
/// </summary>
public sealed class TeamsTests : IDisposable
{
    private readonly FakeTeamsServer _server = new();
    private readonly TeamsStore _store;

    public TeamsTests()
    {
        Environment.SetEnvironmentVariable("GALVORIX_TEAMS_URL", _server.Origin);
        _store = TeamsStore.Initialize(_ => Task.FromResult<string?>("tok"), () => true, () => "me@example.com");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task LibraryModel_ListsTheFolderTheServerReturns()
    {
        var model = new TeamLibraryModel(_store, "t1");
        await model.LoadAsync();

        Assert.Null(model.LoadError);
        Assert.Equal("Acme", model.TeamName);
        Assert.Equal(["Contracts"], model.Folders.Select(f => f.Name));
        Assert.Equal(["Plan.pdf"], model.Documents.Select(d => d.Filename));

        await model.OpenFolderAsync(model.Folders[0]);
        Assert.Equal("f1", model.FolderId);
        Assert.Equal(["Contracts"], model.Breadcrumb.Select(f => f.Name));
        Assert.True(model.IsEmpty);
    }

    [Fact]
    public async Task LibraryModel_CreatesAFolderInTheOpenFolder()
    {
        var model = new TeamLibraryModel(_store, "t1");
        await model.LoadAsync();
        await model.OpenFolderAsync(model.Folders[0]);

        await model.CreateFolderAsync("  Invoices ");

        Assert.Equal("Created Invoices.", model.Notice);
        Assert.Contains(_server.Folders, f => f.Name == "Invoices" && f.ParentId == "f1");
        Assert.Equal(["Invoices"], model.Folders.Select(f => f.Name));
    }

    [Fact]
    public async Task LibraryModel_UploadsThenRenamesKeepingTheExtension()
    {
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.7\r\n--not-a-boundary\r\n%%EOF");
        var model = new TeamLibraryModel(_store, "t1");
        await model.LoadAsync();

        await model.UploadAsync(pdf, "Scan.pdf", 2);

        var stored = Assert.Single(_server.Documents, d => d.Filename == "Scan.pdf");
        Assert.Equal(pdf, stored.Bytes);
        Assert.Equal(2, stored.Pages);
        var listed = Assert.Single(model.Documents, d => d.Id == stored.Id);

        await model.RenameAsync(listed, "Scan 2026");

        Assert.Equal("Scan 2026.pdf", stored.Filename);
        Assert.Contains(model.Documents, d => d.Filename == "Scan 2026.pdf");
    }

    [Fact]
    public async Task Client_RefusedCallRaisesTeamsApiExceptionWithTheServersCode()
    {
        var ex = await Assert.ThrowsAsync<TeamsApiException>(
            () => _store.Api.UploadAsync("t2", null, [1, 2, 3], "x.pdf", 1));

        Assert.Equal(403, ex.StatusCode);
        Assert.True(ex.IsReadOnlyWindow);
        Assert.Equal(ex.Message, TeamsApiClient.MessageFor(ex));
        Assert.DoesNotContain(_server.Documents, d => d.Filename == "x.pdf");
    }

    /// <summary>The teams endpoints the tests reach, over in-memory lists. Team t2 is read only.</summary>
    private sealed class FakeTeamsServer : IDisposable
    {
        public sealed record Folder(string Id, string Name, string? ParentId);
        public sealed class Document
        {
            public required string Id { get; init; }
            public required string Filename { get; set; }
            public string? FolderId { get; init; }
            public byte[] Bytes { get; init; } = [];
            public int Pages { get; init; }
        }

        private readonly HttpListener _listener = new();
        public string Origin { get; }
        public List<Folder> Folders { get; } = [new("f1", "Contracts", null)];
        public List<Document> Documents { get; } = [new() { Id = "d1", Filename = "Plan.pdf", Pages = 1 }];
        private int _next = 1;

        public FakeTeamsServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Origin = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Origin + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var (status, reply) = Handle(context.Request);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private (int, object) Handle(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Bearer tok") return (401, new { error = "unauthorized" });
            var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            using var reader = new MemoryStream();
            request.InputStream.CopyTo(reader);
            var body = reader.ToArray();
            lock (this)
            {
                switch (request.HttpMethod, path)
                {
                    case ("GET", ["api", "teams"]):
                        return (200, new { teams = new[] { new { id = "t1", name = "Acme", role = "owner" } } });
                    case ("GET", ["api", "teams", "t1", "library"]):
                        var folderId = request.QueryString["folder_id"];
                        return (200, new
                        {
                            team = new { id = "t1", name = "Acme" },
                            path = Folders.Where(f => f.Id == folderId).Select(Wire),
                            folders = Folders.Where(f => f.ParentId == folderId).Select(Wire),
                            documents = Documents.Where(d => d.FolderId == folderId).Select(Wire),
                        });
                    case ("GET", ["api", "teams", "t1", "folders"]):
                        return (200, new { folders = Folders.Select(Wire) });
                    case ("POST", ["api", "teams", "t1", "folders"]):
                        using (var json = JsonDocument.Parse(body))
                        {
                            var parent = json.RootElement.GetProperty("parent_id");
                            var folder = new Folder("f" + ++_next, json.RootElement.GetProperty("name").GetString()!,
                                parent.ValueKind == JsonValueKind.Null ? null : parent.GetString());
                            Folders.Add(folder);
                            return (200, new { folder = Wire(folder) });
                        }
                    case ("POST", ["api", "teams", var team, "documents"]):
                        if (team != "t1") return (403, new { error = "team_not_serving" });
                        var parts = Parts(body, request.ContentType!.Split("boundary=")[1]);
                        var document = new Document
                        {
                            Id = "d" + ++_next,
                            Filename = Encoding.UTF8.GetString(parts["filename"]),
                            Bytes = parts["file"],
                            Pages = int.Parse(Encoding.ASCII.GetString(parts["page_count"])),
                        };
                        Documents.Add(document);
                        return (200, new { document = Wire(document) });
                    case ("PATCH", ["api", "teams", "t1", "documents", var id]):
                        using (var json = JsonDocument.Parse(body))
                            Documents.Single(d => d.Id == id).Filename = json.RootElement.GetProperty("filename").GetString()!;
                        return (200, new { ok = true });
                    default:
                        return (404, new { error = "not_found" });
                }
            }
        }

        private static object Wire(Folder f) => new { id = f.Id, name = f.Name, parent_id = f.ParentId };
        private static object Wire(Document d) => new { id = d.Id, filename = d.Filename, folder_id = d.FolderId, can_edit = true };

        // The multipart parts by name; Latin-1 keeps every byte as one char.
        private static Dictionary<string, byte[]> Parts(byte[] body, string boundary)
        {
            var parts = new Dictionary<string, byte[]>();
            foreach (var part in Encoding.Latin1.GetString(body).Split("--" + boundary))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int nameAt = part.IndexOf("name=\"", StringComparison.Ordinal);
                if (split < 0 || nameAt < 0) continue;
                var name = part[(nameAt + 6)..part.IndexOf('"', nameAt + 6)];
                parts[name] = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
            }
            return parts;
        }
    }
}
