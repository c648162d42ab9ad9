/*
 * Decides whether two path strings name the same file. Each path is made absolute, then walked
 * segment by segment from its root, with any existing link replaced by its final target. The two
 * results are compared ordinally, ignoring case only on Windows.
 */
namespace GALVORIX.Tabs;


public static class DocumentFiles
{
    public static bool IsSameFile(string? one, string? other)
    {
        // Null, empty or whitespace on either side never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(one) || string.IsNullOrWhiteSpace(other))
        {
            return false;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(Resolved(one), Resolved(other), comparison);
    }

    internal static string Resolved(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                     or PathTooLongException or System.Security.SecurityException)
        {
            // A path that can't be made absolute comes back unchanged, so the comparison falls
            // back to the raw strings.
            return path;
        }

        try
        {
            var root = Path.GetPathRoot(full) ?? string.Empty;
            var resolved = root;
            foreach (var segment in full[root.Length..]
                         .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                             StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(resolved, segment);
                var entry = Directory.Exists(candidate)
                    ? (FileSystemInfo)new DirectoryInfo(candidate)
                    : new FileInfo(candidate);

                // Each segment is joined onto the already resolved prefix, so a parent link is
                // followed before its children are checked. For example, /a/link/f with link
                // pointing at /b becomes /b/f.
                var target = entry.Exists ? entry.ResolveLinkTarget(returnFinalTarget: true) : null;
                resolved = target is null ? candidate : Path.GetFullPath(target.FullName);
            }
            return resolved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException)
        {
            // A filesystem error partway through yields the absolute but unresolved path.
            return full;
        }
    }
}
