namespace Galvorix.Core.Documents;

/// <summary>A fault of the new name found before anything touches the file.</summary>
public enum RenameProblem
{
    /// <summary>
    /// The new name is empty, so there is nothing to move to.
    /// </summary>
    Empty,
    IllegalCharacters,
    LeadingDot,
    TooLong,
}

/// <summary>What the rename amounted to: moved, the same name, the name taken, or failed.</summary>
public enum RenameMoveKind { Moved, Unchanged, Taken, Failed }
