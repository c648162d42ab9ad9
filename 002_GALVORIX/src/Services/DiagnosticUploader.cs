/*
 * Builds a diagnostic report from JSON metadata plus a zip that holds a JSON dump of the log
 * buffer, then sends it as a hand-built multipart/form-data POST with a bearer token. The manual
 * path returns the server's short code and lets errors reach the caller. The auto path logs
 * instead of throwing, and before sending it checks the enabled flag, a per-reason throttle, the
 * token and a HEAD reachability probe. Both paths run BuildMetadata, then BuildBlob, then
 * PostAsync, and the response is parsed for a short code or an error message. A static flag lets
 * only one manual upload run at a time across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Services;

/// <summary>
/// Packages and POSTs a diagnostic report.
/// </summary>
public sealed class DiagnosticUploader
{
    /// <summary>Diagnostics endpoint; GALVORIX_DIAGNOSTICS_URL (an absolute http or https URL) points it at another server.</summary>
    public static readonly string DiagnosticsUrl = ServerAddress.Resolve("GALVORIX_DIAGNOSTICS_URL", "https://reports.example/diagnostics");

    /// <summary>Health probe URL derived from the diagnostics endpoint.</summary>
    public static readonly string HealthUrl = DeriveHealthUrl(DiagnosticsUrl);

    /// <summary>Combined .zip size cap.</summary>
    private const long MaxZipBytes = 5_242_880; // 5 MB

    /// <summary>Hard cap on serialised metadata bytes.</summary>
    private const int MetadataMaxBytes = 16 * 1024;

    /// <summary>os_version cap.</summary>
    private const int OsVersionMaxChars = 128;

    /// <summary>Head-request timeout for the cheap reachability probe.</summary>
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Client kind reported with each upload.</summary>
    private const string ClientKind = "galvorix-linux";

    /// <summary>Shared HttpClient with a 60s timeout — POST on slow upstream needs the budget.</summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>Single-flight guard for manual uploads.</summary>
    private static int _manualInFlight;

    /// <summary>
    /// Compact output keeps the payloads small, and both the 16 KB metadata cap and the 5 MB zip
    /// cap are measured on this output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Supplies the bearer token. A null or whitespace result means the user is not signed in, and
    /// either upload stops before any network call.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> basAccessor;
    /// <summary>
    /// Gives optional pairs for the "extra" fields. It is called once by BuildMetadata and again on
    /// every shrink pass of BuildBlob, because each pass calls SerializeDiagnosticJson, which calls
    /// BuildExtra.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, object?>?> extraProvider;
    private readonly DiagnosticThrottle throttle;
    private readonly DiagnosticLogBuffer logBuffer;
    private readonly Func<bool> diagnosticsEnabled;
    private readonly HttpClient http;
    /// <summary>
    /// Clock used for captured_at and for the fallback blob file name. It can be replaced through
    /// the constructor and defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string, IDictionary<string, object?>>? analyticsTrack;

    /// <summary>
    /// Only basAccessor and diagnosticsEnabled are required. Each other dependency falls back to a
    /// default: an extra provider returning null, a new throttle, the shared log buffer, the shared
    /// 60-second HttpClient, and the UTC clock.
    /// </summary>
    public DiagnosticUploader(
        Func<CancellationToken, Task<string?>> basAccessor,
        Func<bool> diagnosticsEnabled,
        Func<IReadOnlyDictionary<string, object?>?>? extraProvider = null,
        DiagnosticThrottle? throttle = null,
        DiagnosticLogBuffer? logBuffer = null,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? now = null,
        Action<string, IDictionary<string, object?>>? analyticsTrack = null)
    {
        this.basAccessor = basAccessor;
        this.diagnosticsEnabled = diagnosticsEnabled;
        this.extraProvider = extraProvider ?? (() => null);
        this.throttle = throttle ?? new DiagnosticThrottle();
        this.logBuffer = logBuffer ?? DiagnosticLogBuffer.Shared;
        // A client passed in keeps its own timeout. The 60-second budget applies only to the
        // shared client.
        this.http = httpClient ?? SharedHttp;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.analyticsTrack = analyticsTrack;
    }

    /// <summary>
    /// Manual-report path.
    /// Returns the server-issued short code on a 2xx; null if another manual upload is already in flight.
    /// Throws on network failure or a non-2xx response.
    /// </summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        // CompareExchange sets the flag from 0 to 1 atomically and returns the old value. A caller
        // that sees 1 returns null at once instead of waiting. The flag is static, so this holds
        // across instances.
        if (Interlocked.CompareExchange(ref _manualInFlight, 1, 0) != 0)
        {
            return null; // single-flight: drop duplicates
        }
        // The duplicate return sits outside this try, so a dropped caller never clears the flag
        // held by the running upload. The finally clears it even when the token is missing or
        // PostAsync throws, so later uploads are not blocked.
        try
        {
            var bearer = await basAccessor(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                // Unlike the auto path, a missing token reaches the caller as an exception.
                throw new InvalidOperationException("Sign in to GALVORIX before sending a report.");
            }

            var meta = BuildMetadata(kind: "manual", terminateReason: null);
            // BuildMetadata always returns a null SessionId, so stats.app.session_id in the dump
            // is null as well.
            var blob = BuildBlob(meta.SessionId);
            var responseBody = await PostAsync(bearer, meta.Json, blob, ct).ConfigureAwait(false);
            // A 2xx body that is not JSON, or that lacks a string short_code, yields null here. A
            // null return can therefore also mean the upload succeeded.
            var shortCode = ExtractShortCode(responseBody);
            analyticsTrack?.Invoke(
                "diagnostic_uploaded",
                new Dictionary<string, object?> { ["kind"] = "manual", ["short_code"] = shortCode });
            return shortCode;
        }
        finally
        {
            Interlocked.Exchange(ref _manualInFlight, 0);
        }
    }

    /// <summary>
    /// Best-effort auto-upload on the app-exit hook.
    /// All failures are swallowed — must NEVER block app shutdown.
    /// Skips and failures are noted in the log buffer.
    /// </summary>
    public async Task UploadAutoAsync(string? terminateReason, CancellationToken ct = default)
    {
        try
        {
            // Checked first, so a disabled setting costs no token lookup and no network call.
            if (!diagnosticsEnabled())
            {
                logBuffer.Add("debug", "diagnostics", "Auto-upload skipped — diagnostics disabled.");
                return;
            }
            // RecordUpload runs only after PostAsync returns. A skipped or failed attempt
            // therefore leaves the throttle open for the same reason next time.
            if (!throttle.ShouldUpload(terminateReason))
            {
                logBuffer.Add("debug", "diagnostics",
                    "Auto-upload throttled for reason=" + terminateReason + " (1/hr).");
                return;
            }
            var bearer = await basAccessor(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                // A missing token returns silently, with no log entry, unlike the other skips.
                return;
            }
            // The HEAD probe is capped at three seconds. This avoids waiting up to the 60-second
            // POST timeout during shutdown when the host is down.
            if (!await IsReachableAsync(ct).ConfigureAwait(false))
            {
                logBuffer.Add("debug", "diagnostics", "Auto-upload skipped — diagnostics endpoint unreachable.");
                return;
            }

            var meta = BuildMetadata(kind: "auto", terminateReason: terminateReason);
            var blob = BuildBlob(meta.SessionId);
            await PostAsync(bearer, meta.Json, blob, ct).ConfigureAwait(false);
            throttle.RecordUpload(terminateReason);
            analyticsTrack?.Invoke(
                "diagnostic_uploaded",
                new Dictionary<string, object?>
                {
                    ["kind"] = "auto",
                    ["terminate_reason"] = terminateReason,
                });
        }
        catch (Exception ex)
        {
            // This catches everything, including cancellation and DiagnosticUploadException. The
            // exception object is passed to the log buffer along with the reason.
            logBuffer.Add("debug", "diagnostics",
                "Auto-upload failed for reason=" + terminateReason + ".", ex);
        }
    }

    // ---------- helpers ----------

    private async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            // The linked source cancels on either the caller's token or the three-second timer,
            // whichever fires first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ReachabilityTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            using var resp = await http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            // Even a 404 or 500 counts as reachable. Only a thrown exception, such as a DNS,
            // connection, timeout or cancellation failure, gives false.
            return true; // any HTTP response means the host is reachable
        }
        catch
        {
            return false;
        }
    }

    internal readonly record struct MetadataResult(string Json, string? SessionId);

    /// <summary>
    /// terminate_reason is set only for kind "auto" and is truncated to 64 chars, as client_version
    /// is. session_id, client_role and codec are always null.
    /// </summary>
    internal MetadataResult BuildMetadata(string kind, string? terminateReason)
    {
        var meta = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["session_id"] = null,
            ["client_kind"] = ClientKind,
            ["client_version"] = Truncate(Constants.Version, 64),
            ["client_role"] = null,
            ["os_version"] = ResolveOsVersion(),
            ["terminate_reason"] = kind == "auto" ? Truncate(terminateReason, 64) : null,
            ["codec"] = null,
            ["extra"] = BuildExtra(),
        };

        var json = JsonSerializer.Serialize(meta, JsonOptions);
        // Hard cap: 16 KB serialised metadata — drop extra and re-serialise.
        if (Encoding.UTF8.GetByteCount(json) > MetadataMaxBytes)
        {
            // Only extra is dropped. The other fields are short constants or capped values
            // (os_version at 128 chars, client_version and terminate_reason at 64).
            meta["extra"] = new Dictionary<string, object?>();
            json = JsonSerializer.Serialize(meta, JsonOptions);
        }
        return new MetadataResult(json, null);
    }

    /// <summary>
    /// Copies the provider's pairs, skipping null values. A null dictionary gives an empty bag. A
    /// new dictionary is built on each call, so the metadata and the dump never share an instance.
    /// </summary>
    private Dictionary<string, object?> BuildExtra()
    {
        var bag = new Dictionary<string, object?>();
        var provided = extraProvider();
        if (provided is not null)
        {
            foreach (var kvp in provided)
            {
                if (kvp.Value is not null)
                {
                    bag[kvp.Key] = kvp.Value;
                }
            }
        }
        return bag;
    }

    /// <summary>
    /// Resolve the <c>os_version</c> field (max 128 chars). Combines the distro
    /// PRETTY_NAME from /etc/os-release with the runtime OS description
    /// (e.g. "debian 12 (Linux 6.5, x86_64)").
    /// </summary>
    internal static string ResolveOsVersion()
    {
        // Example: PRETTY_NAME "Debian GNU/Linux 12" with runtime "Linux 6.5" gives "Debian
        // GNU/Linux 12 (Linux 6.5)". When both are blank, the runtime identifier, such as
        // "linux-x64", is used.
        var distro = ReadOsReleasePrettyName();
        var runtime = RuntimeInformation.OSDescription;
        var combined = !string.IsNullOrWhiteSpace(distro)
            ? string.IsNullOrWhiteSpace(runtime) ? distro : distro + " (" + runtime + ")"
            : string.IsNullOrWhiteSpace(runtime) ? RuntimeInformation.RuntimeIdentifier : runtime;
        return CapOsVersion(combined, OsVersionMaxChars);
    }

    /// <summary>Newline-strip + hard cap.</summary>
    internal static string CapOsVersion(string? value, int maxChars)
    {
        // Null or empty input gives "". Whitespace-only input also ends up "" after Trim.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var stripped = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (stripped.Length <= maxChars) return stripped;
        // Example: with maxChars 128, a 200-char value keeps 125 chars plus "...", giving 128.
        // With maxChars under 3, keep is 0 and the result is just "...".
        var keep = Math.Max(0, maxChars - 3);
        return stripped.Substring(0, keep) + "...";
    }

    /// <summary>
    /// Read PRETTY_NAME from <c>/etc/os-release</c>; falls back to <c>/usr/lib/os-release</c> per
    /// freedesktop.org spec. Returns null if neither is readable.
    /// </summary>
    private static string? ReadOsReleasePrettyName()
    {
        // /etc is tried first. The first non-empty PRETTY_NAME wins. A missing file, or one
        // without a usable line, moves on to the next path.
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                foreach (var line in File.ReadLines(path))
                {
                    if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Trims whitespace, then double quotes, so PRETTY_NAME="Ubuntu 22.04" gives
                    // Ubuntu 22.04. Single quotes are kept.
                    var value = line.Substring("PRETTY_NAME=".Length).Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // Best-effort — fall through to the runtime description.
            }
        }
        return null;
    }

    /// <summary>
    /// Zips the full log first. While the zip exceeds 5 MB, it retries with only the newest lines,
    /// cutting 10% (at least one line) per pass, e.g. 1000, 900, 810, 729. Below 10 lines,
    /// maxLines/10 is 0, so it steps down by one. At zero lines the zip is returned whatever its
    /// size.
    /// </summary>
    internal byte[] BuildBlob(string? sessionId)
    {
        var snapshot = logBuffer.Snapshot();
        var maxLines = snapshot.Count;
        while (true)
        {
            // The first pass reuses the snapshot. Later passes ask the buffer for its newest
            // maxLines entries rather than slicing the first snapshot.
            var entries = maxLines >= snapshot.Count
                ? snapshot
                : logBuffer.SnapshotNewest(maxLines);
            var diagnostic = SerializeDiagnosticJson(entries, sessionId);
            var zipped = ZipSingleEntry("diagnostic.json", diagnostic);
            if (zipped.LongLength <= MaxZipBytes || maxLines == 0)
            {
                return zipped;
            }
            maxLines = Math.Max(0, maxLines - Math.Max(1, maxLines / 10));
        }
    }

    private string SerializeDiagnosticJson(
        IReadOnlyList<DiagnosticLogEntry> logEntries,
        string? sessionId)
    {
        // captured_at uses the injected clock converted to UTC, with milliseconds and a literal Z
        // suffix.
        var diagnostic = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["captured_at"] = now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["log_buffer"] = logEntries.Select(e =>
            {
                var row = new Dictionary<string, object?>
                {
                    ["ts"] = e.Ts,
                    ["level"] = e.Level,
                    ["category"] = e.Category,
                    ["msg"] = e.Msg,
                };
                // Exception fields are added only when non-empty, so rows without an exception
                // carry just ts, level, category and msg.
                if (!string.IsNullOrEmpty(e.ExceptionType))
                {
                    row["exception_type"] = e.ExceptionType;
                }
                if (!string.IsNullOrEmpty(e.ExceptionMessage))
                {
                    row["exception_message"] = e.ExceptionMessage;
                }
                return row;
            }).ToList(),
            ["stats"] = new Dictionary<string, object?>
            {
                ["app"] = new Dictionary<string, object?>
                {
                    ["version"] = Constants.Version,
                    ["platform"] = ClientKind,
                    ["session_id"] = sessionId,
                },
                ["extra"] = BuildExtra(),
            },
        };
        return JsonSerializer.Serialize(diagnostic, JsonOptions);
    }

    private static byte[] ZipSingleEntry(string entryName, string content)
    {
        using var ms = new MemoryStream();
        // The archive is disposed at the end of this block, which writes its central directory
        // into ms before ToArray runs. leaveOpen keeps ms usable after that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using var stream = entry.Open();
            var bytes = Encoding.UTF8.GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    private async Task<string> PostAsync(string bearer, string metadataJson, byte[] blob, CancellationToken ct)
    {
        // A GUID in "N" format (32 hex digits) makes it unlikely that the boundary text appears
        // inside the metadata or the zip bytes.
        var boundary = "----galvorix-linux-" + Guid.NewGuid().ToString("N");
        // The body is assembled by hand and sent as raw bytes. The boundary parameter set on
        // Content-Type must be this same string, or the server cannot split the parts.
        var body = BuildMultipartBody(boundary, metadataJson, blob, BlobFileName(metadataJson));
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType!.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        content.Headers.ContentLength = body.LongLength;

        using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so a non-2xx response can pass its JSON error
        // field into DiagnosticUploadException.
        var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw new DiagnosticUploadException(ExtractServerError(respBody));
        }
        return respBody;
    }

    private string BlobFileName(string metadataJson)
    {
        // Parses the metadata again to find a string session_id. BuildMetadata writes it as null,
        // so the Unix-seconds name is used.
        var meta = BuildMetadataResultFromJson(metadataJson);
        // With no string session_id in the metadata, the name uses Unix seconds, e.g.
        // "galvorix-linux-1700000000.zip".
        var basis = string.IsNullOrWhiteSpace(meta) ? now().ToUnixTimeSeconds().ToString() : meta;
        return "galvorix-linux-" + basis + ".zip";
    }

    private static string? BuildMetadataResultFromJson(string metadataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (doc.RootElement.TryGetProperty("session_id", out var sid) && sid.ValueKind == JsonValueKind.String)
            {
                return sid.GetString();
            }
        }
        catch
        {
            // Defensive — malformed metadata cannot crash the upload.
        }
        return null;
    }

    /// <summary>
    /// Each part is "--boundary", its headers, a blank line, the payload and a CRLF. The body ends
    /// with "--boundary--". Headers are ASCII and the metadata is UTF-8. The 256-byte slack in the
    /// initial capacity covers the headers.
    /// </summary>
    internal static byte[] BuildMultipartBody(string boundary, string metadataJson, byte[] blob, string blobFileName)
    {
        var metaBytes = Encoding.UTF8.GetBytes(metadataJson);
        var CrLf = new byte[] { (byte)'\r', (byte)'\n' };
        using var body = new MemoryStream(256 + metaBytes.Length + blob.Length);

        void WriteAscii(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            body.Write(b, 0, b.Length);
        }

        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        body.Write(metaBytes, 0, metaBytes.Length);
        body.Write(CrLf, 0, 2);

        WriteAscii("--" + boundary + "\r\n");
        // The file name is inserted into the header exactly as given.
        WriteAscii("Content-Disposition: form-data; name=\"blob\"; filename=\"" + blobFileName + "\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        body.Write(blob, 0, blob.Length);
        body.Write(CrLf, 0, 2);

        WriteAscii("--" + boundary + "--\r\n");
        return body.ToArray();
    }

    /// <summary>
    /// Returns null for a non-JSON body or a missing or non-string field. It also returns null for
    /// a JSON root that is not an object, because TryGetProperty then throws and the catch swallows
    /// it.
    /// </summary>
    internal static string? ExtractShortCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("short_code", out var sc) && sc.ValueKind == JsonValueKind.String)
            {
                return sc.GetString();
            }
        }
        catch
        {
            // Server returned a non-JSON body.
        }
        return null;
    }

    /// <summary>
    /// An empty or whitespace body returns null before parsing. Null makes
    /// DiagnosticUploadException fall back to its default message.
    /// </summary>
    internal static string? ExtractServerError(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
            {
                return err.GetString();
            }
        }
        catch
        {
            // Body is not JSON.
        }
        return null;
    }

    private static string DeriveHealthUrl(string diagnosticsUrl)
    {
        if (diagnosticsUrl.EndsWith("/diagnostics", StringComparison.Ordinal))
        {
            return diagnosticsUrl.Substring(0, diagnosticsUrl.Length - "/diagnostics".Length) + "/health";
        }
        try
        {
            var uri = new Uri(diagnosticsUrl);
            return uri.Scheme + "://" + uri.Authority + "/health";
        }
        catch
        {
            return "https://reports.example/health";
        }
    }

    /// <summary>
    /// Cuts at a char count with no ellipsis, unlike CapOsVersion. Null passes through unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxChars)
    {
        if (value is null)
        {
            return null;
        }
        return value.Length > maxChars ? value.Substring(0, maxChars) : value;
    }
}

/// <summary>
/// Thrown when the server returns a non-2xx response. Message is the server-supplied `error`
/// field where parseable.
/// </summary>
public sealed class DiagnosticUploadException : Exception
{
    /// <summary>
    /// Null when the response had no string "error" field; Message then holds the default text.
    /// </summary>
    public string? ServerError { get; }

    public DiagnosticUploadException(string? serverError)
        : base(serverError ?? "Diagnostic upload failed.")
    {
        ServerError = serverError;
    }
}
