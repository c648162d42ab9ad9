using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// Where a mark read from the file came from: the object and generation of its
/// annotation, the mark as it was read, and the page rotation at the time.
/// </summary>
public sealed record MarkSource(int ObjectNumber, int Generation, Mark FileState, int PageRotate)
{
    /// <summary>True when <paramref name="mark"/> has the same content as the state
    /// read from the file (<see cref="Mark.SameContent"/>).</summary>
    public bool Describes(Mark mark) => FileState.SameContent(mark);
}
