/*
 * Records for a recreated invisible Square annot and for counts of text-border Square changes,
 * which can be summed across runs.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Pdf;

/// <summary>A recreated invisible Square.</summary>
public sealed record TextBorderSquare(int PageIndex, int AnnotIndex, string GroupId, RectD Rect, string Key)
{
    /// <summary>
    /// Decodes Key again on every read; the result is not cached.
    /// </summary>
    public TextBorder Border => TextBorderCodec.Decode(Key);
}

/// <summary>Counts of `TextBorder` Square changes.</summary>
public sealed record TextBorderSyncSummary(int Untouched, int Rewritten, int Created, int Removed)
{
    public static TextBorderSyncSummary None { get; } = new(0, 0, 0, 0);
    /// <summary>
    /// Untouched counts never mark a change.
    /// </summary>
    public bool Changed => Rewritten + Created + Removed > 0;

    /// <summary>
    /// Adds field by field, e.g. (1,2,0,0) plus (0,1,1,0) gives (1,3,1,0).
    /// </summary>
    internal TextBorderSyncSummary Plus(TextBorderSyncSummary o) => new(
        Untouched + o.Untouched, Rewritten + o.Rewritten, Created + o.Created, Removed + o.Removed);
}
