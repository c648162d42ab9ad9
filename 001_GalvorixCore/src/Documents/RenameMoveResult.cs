namespace Galvorix.Core.Documents;

/// <summary>What the disk said to a rename.</summary>
/// <param name="Kind">Why this came back the way it did, so the caller need not parse a message.</param>
/// <param name="Path">The destination, when that is the story; null otherwise.</param>
/// <param name="Reason">
/// Why a move was refused (e.g., <c>IOException: …</c>), for a diagnostics event beneath
/// the generic message. Null for every other kind, and it never reaches a person.
/// </param>
public sealed record RenameMoveResult(RenameMoveKind Kind, string? Path, string? Reason)
{
    /// <summary>
    /// Only Moved and Taken carry a path, and only Failed carries a reason; Unchanged carries
    /// neither.
    /// </summary>
    public static RenameMoveResult Moved(string path) => new(RenameMoveKind.Moved, path, null);
    public static RenameMoveResult Unchanged() => new(RenameMoveKind.Unchanged, null, null);
    public static RenameMoveResult Taken(string path) => new(RenameMoveKind.Taken, path, null);
    public static RenameMoveResult Failed(string reason) => new(RenameMoveKind.Failed, null, reason);
}
