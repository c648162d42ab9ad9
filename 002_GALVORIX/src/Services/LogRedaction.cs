using System.Text.RegularExpressions;

namespace GALVORIX.Services;

/// <summary>
/// Scrubs text before it reaches a log, a crash report or a diagnostic upload: e-mail addresses,
/// URL query strings and fragments (which can carry tokens), bearer tokens and long token-like
/// strings, file-system paths and file names (which can name the user's documents).
/// A URL keeps its scheme, host and path.
/// </summary>
public static class LogRedaction
{
    private static readonly Regex Email = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);

    private static readonly Regex Url = new(
        @"\b(?<head>[A-Za-z][A-Za-z0-9+.-]*://[^\s/?#""'<>]+[^\s?#""'<>]*)(?<tail>[?#][^\s""'<>]*)?",
        RegexOptions.CultureInvariant);

    private static readonly Regex Bearer = new(
        @"\b(?<scheme>Bearer|Basic)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex Token = new(
        @"\b[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\b|\b(?=[A-Za-z0-9_+/=-]*\d)(?=[A-Za-z0-9_+/=-]*[A-Za-z])[A-Za-z0-9_+/=-]{32,}",
        RegexOptions.CultureInvariant);

    private static readonly Regex FilePath = new(
        @"(?<![\w:/])(?:~|/)(?:[^\s/""'<>:]+/)*[^\s/""'<>:]+", RegexOptions.CultureInvariant);

    private static readonly Regex FileName = new(
        @"\b[\w-]+\.[A-Za-z][A-Za-z0-9]{1,4}\b", RegexOptions.CultureInvariant);

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // URLs are handled first so their hosts are not taken for file names, and whatever
        // follows ? or # is dropped.
        var urls = new List<string>();
        string s = Url.Replace(text, m =>
        {
            urls.Add(m.Groups["head"].Value + (m.Groups["tail"].Success ? "?[redacted]" : ""));
            return "\u0001" + (urls.Count - 1) + "\u0002";
        });
        s = Email.Replace(s, "[email]");
        s = Bearer.Replace(s, m => m.Groups["scheme"].Value + " [token]");
        s = Token.Replace(s, "[token]");
        s = FilePath.Replace(s, "[path]");
        s = FileName.Replace(s, "[file]");
        return Regex.Replace(s, "\u0001(\\d+)\u0002", m => urls[int.Parse(m.Groups[1].Value)]);
    }
}
