using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Summary of what <see cref="PlacedTextWriter.Write"/> did to the per-page Text Boxes.
/// </summary>
public sealed record PlacedTextWriteSummary(
    int Untouched,              // groups whose text and style were unchanged
    int Moved,                  // groups whose text was unchanged but whose origin moved
    int Rewritten,              // groups whose text or style changed
    int Created,
    int Removed,
    int MembersRemoved)
{
    /// <summary>How many Text Box borders this save changed.</summary>
    public int BordersChanged { get; init; }

    /// <summary>What the border sync did this save (<see cref="TextBorderSyncSummary"/>).</summary>
    public TextBorderSyncSummary Squares { get; init; } = TextBorderSyncSummary.None;
}
