using System;
using System.Collections.Generic;

namespace GALVORIX.Services.Pdf
{
    /// <summary>
    /// A match rectangle on a page, given by position (X, Y) and size (W, H).
    /// </summary>
    public readonly record struct SearchNormRect(double X, double Y, double W, double H);

    /// <summary>
    /// One search match: its index, the page it is on, its rectangles and a
    /// snippet of surrounding text.
    /// </summary>
    public sealed record SearchMatch(
        int Index,
        int PageIndex,
        IReadOnlyList<SearchNormRect> Rects,
        string Snippet);
}
