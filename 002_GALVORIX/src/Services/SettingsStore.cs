/*
 * Keeps app settings as a flat JSON object of strings in settings.json under the config directory,
 * and reads the whole file again on every get and every set. Setters take the lock, reload, change
 * one key and rewrite the whole map, so two writers in this process cannot drop each other's keys;
 * getters do not lock. A file that exists but hits an IO or access error is never overwritten. A
 * file that cannot be parsed counts as empty, and the next set replaces it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GALVORIX.Services.Updates;

namespace GALVORIX.Services;

public static class SettingsStore
{
    public const string TelemetryOptOutKey = "telemetryOptOut";
    public const string InstallFirstOpenedAtKey = "installFirstOpenedAt";
    public const string BetaUpdatesKey = "betaUpdates";
    public const string DiagnosticsEnabledKey = "diagnosticsEnabled";
    public const string ErrorTelemetryEnabledKey = "errorTelemetryEnabled";
    public const string VerboseDiagnosticsKey = "verboseDiagnostics";
    public const string VerboseDiagnosticsEnabledAtKey = "verboseDiagnosticsEnabledAt";
    public const string OcrLanguageKey = "ocrLanguage";
    public const string DefaultPdfAppPromptDismissedKey = "defaultPdfAppPromptDismissed";

    private static readonly object Gate = new();

    // Set by Load on the calling thread when an existing settings file could not be read.
    [System.ThreadStatic] private static bool LastLoadFailed;

    /// <summary>Reads the stored beta-updates choice, resolves the channel and persists the decision
    /// once if nothing was stored, all under one lock so the decision and its first write stay
    /// atomic.</summary>
    public static bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        lock (Gate)
        {
            var map = Load();
            // LastLoadFailed is thread-static and reset by every Load, so it must be read straight
            // after this Load and before any other Load on this thread.
            var loaded = !LastLoadFailed;
            bool? stored = map.TryGetValue(BetaUpdatesKey, out var raw) && bool.TryParse(raw, out var parsed)
                ? parsed
                : null;
            var isBeta = UpdateChannelPolicy.Resolve(stored, installedIsPrerelease);
            if (isBeta is null) return false; // nothing resolved; nothing to latch
            // Latch only when no valid choice is stored and the file was readable. For example,
            // with no key and a resolved value of true, "true" is written once and later calls
            // read it back as stored. A failed read writes nothing, so unread settings survive.
            if (stored is null && loaded)
            {
                map[BetaUpdatesKey] = isBeta.Value ? "true" : "false";
                Save(map);
            }
            return isBeta.Value;
        }
    }

    private static string FilePath => Path.Combine(Constants.ConfigDir, "settings.json");

    public static string OcrLanguage
    {
        get => GetString(OcrLanguageKey, "eng") ?? "eng";
        // Blank or whitespace values are stored as "eng", not as given.
        set => SetString(OcrLanguageKey, string.IsNullOrWhiteSpace(value) ? "eng" : value);
    }

    public static bool GetBool(string key, bool fallback)
    {
        // Unlocked read. A missing key, an unreadable file or a value bool.TryParse rejects all
        // give the fallback.
        var map = Load();
        return map.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed)
            ? parsed
            : fallback;
    }

    public static void SetBool(string key, bool value)
    {
        lock (Gate)
        {
            var map = Load();
            // Skipping the save keeps a briefly unreadable file from being replaced by a map
            // holding only this key.
            if (LastLoadFailed) return;
            map[key] = value ? "true" : "false";
            Save(map);
        }
    }

    public static string? GetString(string key, string? fallback = null)
    {
        var map = Load();
        return map.TryGetValue(key, out var value) ? value : fallback;
    }

    public static void SetString(string key, string value)
    {
        lock (Gate)
        {
            var map = Load();
            if (LastLoadFailed) return;
            map[key] = value;
            Save(map);
        }
    }

    private static Dictionary<string, string> Load()
    {
        LastLoadFailed = false;
        try
        {
            if (File.Exists(FilePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
                    foreach (var property in doc.RootElement.EnumerateObject())
                    {
                        // Values that are not strings keep their raw JSON text, so 3 becomes "3"
                        // and a nested object becomes its JSON text. Booleans become "true" or
                        // "false" so GetBool can parse them.
                        map[property.Name] = property.Value.ValueKind switch
                        {
                            JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                            JsonValueKind.True => "true",
                            JsonValueKind.False => "false",
                            JsonValueKind.Number => property.Value.GetRawText(),
                            _ => property.Value.GetRawText()
                        };
                    }
                    return map;
                }
            }
        }
        // A file that exists but cannot be read blocks the sets; corrupt settings files fall back
        // to an empty store.
        catch (System.Exception ex) { LastLoadFailed = ex is IOException or System.UnauthorizedAccessException; }

        return new Dictionary<string, string>(System.StringComparer.Ordinal);
    }

    private static void Save(Dictionary<string, string> map)
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            // The whole map is rewritten each time. Failures are swallowed, so a set can quietly
            // fail to persist.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* settings are a convenience, never a reason to fail */ }
    }
}
