using System.Globalization;

namespace Galvorix.Core.Documents;

/// <summary>
/// Renaming a document's file: checking the typed name, choosing the part of
/// the name offered for editing, and moving the file on disk.
/// </summary>
public static class DocumentRename
{
    /// <summary>
    /// The longest name accepted, counted in text elements.
    /// </summary>
    public const int MaxLength = 120;

    /// <summary>
    /// What a rename that failed on disk says to a person.
    /// </summary>
    public const string FailedMessage = "That file couldn't be renamed. Check you can make changes in the folder it's in.";

    /// <summary>Confirmation once a rename lands.</summary>
    public const string RenamedStatus = "Renamed.";

    /// <summary>The editor's hint, which says what a double-click here does.</summary>
    public const string Tooltip = "Double-click to rename";

    /// <summary>Characters a name may not contain.</summary>
    public static readonly IReadOnlyList<char> IllegalCharacters = new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>
    /// What a refused rename says to a person.
    /// </summary>
    /// <remarks>
    /// These are the words the box shows for each problem, so the code behind
    /// a refusal never reaches anyone.
    /// </remarks>
    public static string Message(RenameProblem problem) => problem switch
    {
        RenameProblem.Empty => "A document needs a name.",
        RenameProblem.IllegalCharacters => "Names can't include / \\ : * ? \" < > or |.",
        RenameProblem.LeadingDot => "A name can't start with a period.",
        RenameProblem.TooLong => $"That name is longer than {MaxLength} characters.",
        _ => "A document needs a name.",
    };

    /// <summary>
    /// Judge one proposed name; returns what is wrong, or <c>null</c> when
    /// the name is fine, and hands the trimmed name back through
    /// <paramref name="name"/>.
    /// </summary>
    public static RenameProblem? Validate(string? typed, out string name)
    {
        // A null typed name counts as empty, and trimming first means a name of only spaces is
        // refused as Empty, not checked further.
        name = (typed ?? "").Trim();
        if (name.Length == 0)
        {
            return RenameProblem.Empty;
        }
        foreach (var c in name)
        {
            if (IllegalCharacters.Contains(c))
            {
                return RenameProblem.IllegalCharacters;
            }
        }
        // Checked after the illegal-character scan, so a name like ".a/b" reports
        // IllegalCharacters rather than LeadingDot.
        if (name.StartsWith('.'))
        {
            return RenameProblem.LeadingDot;
        }
        // Counting text elements, not UTF-16 units, lets an emoji or a letter with combining marks
        // count as one character toward the 120 limit.
        if (new StringInfo(name).LengthInTextElements > MaxLength)
        {
            return RenameProblem.TooLong;
        }
        return null;
    }

    /// <summary>
    /// The part of a name to put in the box: everything before its last full
    /// stop, so the extension is never exposed to being deleted away or
    /// mistaken for part of the name. A name with no extension, or whose only
    /// full stop is a leading one, is already just the name.
    /// </summary>
    public static string EditableName(string shownName)
    {
        var stop = shownName.LastIndexOf('.');
        // A -1 (no full stop) or 0 (only a leading one, as in ".profile") leaves the whole name
        // editable.
        if (stop <= 0)
        {
            return shownName;
        }
        // A full stop standing in a folder name (the common shape: a dated
        // folder, 26.07.19/letter) is not part of this document's name, and
        // cutting the name at it would offer the folder's part and try to
        // make it the whole name.
        var separator = Math.Max(shownName.LastIndexOf('/'), shownName.LastIndexOf('\\'));
        // Example: "26.07.19/letter" has its last stop at 5, before the separator at 8, so the
        // whole string is returned.
        if (stop < separator)
        {
            return shownName;
        }
        // A name ending in a full stop has no extension to take off.
        if (stop == shownName.Length - 1)
        {
            return shownName;
        }
        var editable = shownName[..stop];
        // The empty case cannot arise once stop is above zero; the fallback keeps the box from
        // ever being offered an empty name.
        return editable.Length == 0 ? shownName : editable;
    }

    /// <summary>
    /// Where a rename would put the file, keeping its folder and extension.
    /// A file saved with no extension is renamed to just the name.
    /// </summary>
    public static string Destination(string path, string baseName)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        var extension = Path.GetExtension(path);
        // The extension comes from the old path, so a typed "report.pdf" on "a.pdf" becomes
        // "report.pdf.pdf".
        var file = string.IsNullOrEmpty(extension) ? baseName : baseName + extension;
        return Path.Combine(directory, file);
    }

    /// <summary>True when source and destination are already the same file.</summary>
    /// <param name="caseInsensitive">Whether the file system compares names
    /// without regard to case, in which case two names differing only by case
    /// are the same file.</param>
    /// <remarks>
    /// Both paths are made full before they are compared.
    /// </remarks>
    public static bool IsSameFile(string source, string destination, bool caseInsensitive) =>
        string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The words for a destination that is already taken, kept beside the
    /// rule that produces it so the two cannot drift apart.
    /// </summary>
    public static string TakenMessage(string destination) => $"There's already a file called {Path.GetFileName(destination)} in that folder.";

    /// <summary>
    /// Moves <paramref name="path"/> to be called
    /// <paramref name="baseName"/>, refusing anything already there.
    /// </summary>
    public static RenameMoveResult Move(string path, string baseName, IRenameFileSystem? fs = null)
    {
        fs ??= RenameFileSystem.Default;
        // A destination whose file name matches the current one exactly, case included, counts as
        // unchanged. A change only in case goes on to the existence check.
        var destination = Destination(path, baseName);
        // The same name as the file already carries: nothing to do. This is
        // what a retyped, or simply accepted, unchanged title amounts to.
        if (string.Equals(Path.GetFileName(destination), Path.GetFileName(path), StringComparison.Ordinal))
        {
            return RenameMoveResult.Unchanged();
        }
        // On a case-insensitive disk a case-only rename makes the destination "exist", because it
        // is the same file. IsSameFile lets that through rather than reporting Taken.
        if (fs.Exists(destination) && !IsSameFile(path, destination, fs.CaseInsensitive))
        {
            return RenameMoveResult.Taken(destination);
        }
        try
        {
            // Any exception becomes a Failed result, so Move never throws to its caller.
            fs.Move(path, destination);
        }
        catch (Exception ex)
        {
            // The exception's message is about the file system, not about
            // anyone's work, so the class comes with it.
            return RenameMoveResult.Failed($"{ex.GetType().Name}: {ex.Message}");
        }
        return RenameMoveResult.Moved(destination);
    }
}
