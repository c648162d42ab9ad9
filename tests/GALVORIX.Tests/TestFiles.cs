using System.Net;
using System.Net.Sockets;
using System.Text;
using BravelyAccount.Onboarding;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using GalvorixServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>What several test classes share: a new user's home, the local server, the test PDFs
/// and the viewer built with the shell's arguments less the account.</summary>
internal static class TestFiles
{
    /// <summary>The shell started, signed in, and past the licence gate through the billing
    /// stand-in's test-only call with the given access (Pro when none is given).</summary>
    public static async Task<MainWindowViewModel> GrantedAsync(AccessState? access = null)
    {
        var shell = new MainWindowViewModel();
        await shell.InitializeAsync();
        await shell.Account!.Manager.SignInAsync();
        shell.Account.Manager.SetAccessStateForTesting(access ?? new AccessState(AccessStateKind.Pro));
        await shell.InitializeAsync();
        return shell;
    }

    /// <summary>Each test starts as a new user: its own settings and account storage, and (no main
    /// loop here) UI work run inline.</summary>
    internal static void NewUserHome(string prefix)
    {
        var home = Directory.CreateTempSubdirectory(prefix).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        BravelyAccountGtk.UiDispatcher.Initialize(action => action());
    }

    internal static async Task Until(Func<bool> done, int tries = 200)
    {
        for (var i = 0; i < tries && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The local server (stubs/GalvorixServer), started on <paramref name="origin"/>.</summary>
    internal static async Task<WebApplication> StartLocalServerAsync(string origin)
    {
        var server = LocalServer.Build(["--urls", origin, "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        return server;
    }

    /// <summary>Sends the clients' requests, addressed to their own origins, to the local server.</summary>
    internal sealed class ToLocalServer(string origin) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(origin + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>The viewer built with the shell's arguments less the account, its drafts and recent
    /// files kept in <paramref name="dir"/>.</summary>
    internal static PdfViewerViewModel NewViewer(string dir) =>
        new(new AnalyticsService("REPLACE_WITH_POSTHOG_PROJECT_KEY", "https://us.i.posthog.com"),
            null!, new DraftService(Path.Combine(dir, "drafts")), new RecentDocuments(Path.Combine(dir, "recent.json")));

    /// <summary>A new viewer (set up by <paramref name="setUp"/>) with <paramref name="path"/> opened from disk.</summary>
    internal static async Task<PdfViewerViewModel> OpenAsync(string dir, string path, Action<PdfViewerViewModel>? setUp = null)
    {
        var vm = NewViewer(dir);
        setUp?.Invoke(vm);
        await vm.OpenPathAsync(path, "menu");
        Assert.True(vm.HasDocument);
        return vm;
    }

    /// <summary>An empty one-page PDF.</summary>
    internal static byte[] OnePagePdf()
    {
        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.AddPage();
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>A one-page PDF whose only line is "Hello brave new world" in 48 pt Helvetica (one of
    /// the fonts every reader carries) at 72, 600 (points, from the bottom left of a 612 x 792 page).</summary>
    internal static byte[] OneLinePdf()
    {
        const string content = "BT /F1 48 Tf 72 600 Td (Hello brave new world) Tj ET";
        return Pdf(
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        ]);
    }

    /// <summary>An empty one-page PDF written to a new file in the temp folder.</summary>
    internal static string OnePagePdfFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"galvorix-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, OnePagePdf());
        return path;
    }

    /// <summary>A PDF of <paramref name="objects"/> (object 1 the catalog), with its cross-reference table.</summary>
    internal static byte[] Pdf(IReadOnlyList<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
