using System.Collections.Generic;
using Galvorix.Core.Geometry;

namespace GALVORIX.ViewModels;

/// <summary>
/// Hit-testing for the page sidebar: the rects come from the host's per-row layout and the points
/// are in the same coordinates, so there is no widget to solve against.
/// </summary>
public static class PagesSidebarHitTest
{
    /// <summary>One visible row as the painter laid it out, top to bottom.</summary>
    /// <param name="Top">The row's top edge.</param>
    /// <param name="Page">The tile's rectangle.</param>
    /// <param name="Badge">The numbered badge's rectangle.</param>
    public readonly record struct Row(double Top, RectD Page, RectD Badge);

    /// <summary>Where a press landed, and the row it resolves to.</summary>
    public readonly record struct Hit(Kind Kind, int Index);

    /// <summary>Where a press landed.</summary>
    public enum Kind
    {
        /// <summary>There are no rows.</summary>
        None,

        /// <summary>Over a tile's page or badge.</summary>
        Page,

        /// <summary>In a gap between tiles or below the last one.</summary>
        Blank,
    }

    /// <summary>
    /// The index of the tile under the point; <see cref="Kind.Blank"/> carries the last row whose top
    /// is at or above the point (the first row when the point is above them all).
    /// The index is -1 only when there are no rows.
    /// </summary>
    public static Hit At(IReadOnlyList<Row> rows, double x, double y)
    {
        // An empty list is the only case that yields -1; callers must check Kind before indexing.
        if (rows.Count == 0) return new Hit(Kind.None, -1);
        // Tiles and badges are tested before gaps, so a press on a tile always wins.
        for (int i = 0; i < rows.Count; i++)
        {
            if (Contains(rows[i].Page, x, y) || Contains(rows[i].Badge, x, y))
                return new Hit(Kind.Page, i);
        }
        int index = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            // Rows are assumed to be top-to-bottom; the scan stops at the first row starting below
            // y. A NaN y fails <= and leaves index 0.
            if (!(rows[i].Top <= y)) break;
            index = i;
        }
        // For example, with tops 0, 100, 200 and y = 150 in a gap, the result is Blank at index 1.
        return new Hit(Kind.Blank, index);
    }

    /// <summary>Half-open containment with an explicit nonempty guard, so neighbouring tiles never both claim a seam.</summary>
    private static bool Contains(RectD r, double x, double y)
        => !r.IsNull && r.Width > 0 && r.Height > 0
           && x >= r.MinX && x < r.MaxX && y >= r.MinY && y < r.MaxY;
}
