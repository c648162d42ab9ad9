using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Globalization;

namespace GALVORIX.Services;

/// <summary>
/// Writes auth, checkout and activation outcomes to the diagnostics log
/// buffer; auth failures are also appended to a compact newline-JSON (JSONL)
/// file.
///
/// These entries carry the bounded, triage-critical fields (never bodies,
/// tokens, prompts or paths; the description is remote-echoed and therefore
/// redact-on-write).
/// </summary>
internal static class DiagnosticFailureLog
{
    /// <summary>
    /// Compact output keeps each record on a single line, which the JSONL format requires.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Serializes appends within this process only so two failure records do not interleave in the
    /// file.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// Logs an OAuth / sign-in failure.
    /// </summary>
    public static void LogAuthFailure(
        string reason,
        int? statusCode = null,
        string? serverError = null,
        string? errorDescription = null,
        string? exceptionType = null,
        string? source = null,
        string? providerHint = null,
        long? durationMs = null,
        DiagnosticLogBuffer? buffer = null,
        string? jsonlFilePath = null)
    {
        // Invariant culture keeps the timestamp fixed-format whatever the user's locale.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture);

        // Only error_description is redacted per-field here; the whole line is redacted again
        // before it is written.
        var props = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["status_code"] = statusCode,
            ["server_error"] = serverError,
            ["error_description"] =
                errorDescription == null ? null : LogRedaction.Redact(errorDescription),
            ["exception_type"] = exceptionType,
            ["source"] = source,
            ["provider_hint"] = providerHint,
            ["duration_ms"] = durationMs,
            ["timestamp"] = timestamp,
        };

        var sink = buffer ?? DiagnosticLogBuffer.Shared;
        // The buffer line omits the description; the buffer redacts the message on capture anyway.
        sink.Warn("auth",
            $"auth failed reason={reason} status={statusCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} step={source ?? "-"} provider={providerHint ?? "-"} " +
            $"exception={exceptionType ?? "-"} duration_ms={durationMs?.ToString(CultureInfo.InvariantCulture) ?? "-"}");

        // Auth failures alone go to disk; checkout and activation below only reach the in-memory
        // buffer.
        AppendJsonl(props, jsonlFilePath ?? DiagnosticPaths.AuthFailuresLogFile);
    }

    /// <summary>
    /// Logs a checkout / plan failure.
    /// </summary>
    public static void LogCheckoutFailure(
        string step,
        int? statusCode = null,
        string? serverError = null,
        string? exceptionType = null,
        string? endpoint = null,
        DiagnosticLogBuffer? buffer = null)
    {
        // An injected buffer lets tests observe the entry without touching the shared singleton.
        var sink = buffer ?? DiagnosticLogBuffer.Shared;
        sink.Warn("checkout",
            $"checkout failed step={step} status={statusCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} endpoint={RedactEndpoint(endpoint)} " +
            $"exception={exceptionType ?? "-"}");
    }

    /// <summary>
    /// Logs an activation outcome through the same diagnostics surface used
    /// for checkout/auth failures.
    /// </summary>
    public static void LogActivation(
        string outcome,
        int? attempt = null,
        int? statusCode = null,
        string? serverError = null,
        string? entitlementState = null,
        DiagnosticLogBuffer? buffer = null)
    {
        var sink = buffer ?? DiagnosticLogBuffer.Shared;
        // Activation is logged at INFO, so it is dropped if MinLevel is raised to warn or error,
        // unlike the failures above.
        sink.Info("activation",
            $"activation {outcome} attempt={attempt?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"status={statusCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"server_error={serverError ?? "-"} entitlement={entitlementState ?? "-"}");
    }

    /// <summary>
    /// Endpoints are URLs and therefore not safe in plain text (query strings
    /// can carry tokens). Collapse to scheme://host + path before redaction.
    /// </summary>
    private static string RedactEndpoint(string? endpoint)
    {
        // Null, empty or whitespace-only endpoints render as "-" to match the other absent fields.
        if (string.IsNullOrWhiteSpace(endpoint)) return "-";
        try
        {
            // Only absolute URIs are collapsed; a relative path falls through to plain redaction
            // with its query intact.
            if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            {
                return LogRedaction.Redact(uri.Scheme + "://" + uri.Host + uri.AbsolutePath);
            }
        }
        catch
        {
            // fall through to plain redaction
        }
        return LogRedaction.Redact(endpoint);
    }

    private static void AppendJsonl(IReadOnlyDictionary<string, object?> props, string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so CreateDirectory is skipped rather than
            // called with an empty path.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var line = JsonSerializer.Serialize(props, JsonOptions);
            // belt-and-braces: redact the whole serialized record too, so an
            // embedded URL in description/server_error is still scrubbed.
            var safe = LogRedaction.Redact(line) + Environment.NewLine;
            lock (FileLock)
            {
                File.AppendAllText(filePath, safe, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // logging must never throw into the sign-in / checkout path
        }
    }
}
