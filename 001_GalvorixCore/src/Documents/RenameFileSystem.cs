namespace Galvorix.Core.Documents;

/// <summary>
/// The disk: part of the seam described on <see cref="IRenameFileSystem"/>.
/// </summary>
public sealed class RenameFileSystem : IRenameFileSystem
{
    public static readonly RenameFileSystem Default = new();

    /// <summary>
    /// True everywhere but Linux, which compares names case-sensitively. A rename that
    /// differs only by case can otherwise be mistaken for renaming onto another file and
    /// refused. <c>init</c> lets a test set
    /// <c>new RenameFileSystem { CaseInsensitive = … }</c> instead of touching OS detection.
    /// </summary>
    public bool CaseInsensitive { get; init; } = !OperatingSystem.IsLinux();

    /// <summary>
    /// A folder of that name also blocks the destination, not just a file.
    /// </summary>
    public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public void Move(string source, string destination)
    {
        // The source is checked first so that a file gone from disk reports not-found, not a
        // generic move error.
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The file is no longer there.", source);
        }
        // On a case-insensitive file system, File.Move(source, destination) with
        // differing-only-by-case names may fail: both names address the same
        // element, so the call is treated as a move onto an existing file, even
        // with overwrite off. Rename through a unique intermediate so the element
        // acquires the new case: first onto a throwaway name, then onto the name.
        if (CaseInsensitive
            && string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(source, destination, StringComparison.Ordinal))
        {
            // Eight hex characters of a new GUID keep the intermediate name from colliding with a
            // sibling file.
            var intermediate = $"{destination}.{Guid.NewGuid().ToString("N")[..8]}.renaming";
            File.Move(source, intermediate);
            // If this second move throws, the file is left under the intermediate name.
            File.Move(intermediate, destination);
            return;
        }
        // With overwrite off, an existing file at the destination makes this throw rather than be
        // replaced.
        File.Move(source, destination, overwrite: false);
    }
}
