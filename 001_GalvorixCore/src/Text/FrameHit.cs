/*
 * Nested sealed records derive from one abstract record as its cases, for matching by type; three
 * cases carry a line number and one carries a corner.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;

namespace Galvorix.Core.Text;

public abstract record FrameHit
{
    public sealed record ReturnBadge : FrameHit;
    public sealed record MoveTab : FrameHit;
    public sealed record WidthStart : FrameHit;
    public sealed record WidthEnd : FrameHit;
    public sealed record Corner(FrameCorner Which) : FrameHit;
    public sealed record Delete : FrameHit;
    public sealed record Star : FrameHit;
    /// <summary>
    /// Records compare by value, so two hits of this case with the same Line are equal.
    /// </summary>
    public sealed record LaneStart(int Line) : FrameHit;
    public sealed record LaneEnd(int Line) : FrameHit;
    public sealed record LineGrip(int Line) : FrameHit;
    public sealed record FrameBorder : FrameHit;
}
