using System;
using System.Collections.Generic;
using System.Linq;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using PdfSharp.Drawing;

namespace Galvorix.Core.Guides
{
    /// <summary>
    /// The alignment shape of one text block: its stacked lines' ink, placed through
    /// <see cref="PlacedTextBuilder.GlyphOrigin" />, together with the lane spec that produced it.
    /// </summary>
    public sealed class AlignmentTextShape : IEquatable<AlignmentTextShape>
    {
        public const string LegacyIdPrefix = "legacy:";

        public AlignmentTextShape(IEnumerable<Line> lines, TextLaneSpec spec)
        {
            // Lines are kept in band order so the first entry is the top band whose baseline
            // ElementOf reports.
            Lines = lines.OrderBy(l => l.Band).ToArray();
            Spec = spec;
        }

        public IReadOnlyList<Line> Lines { get; }
        public TextLaneSpec Spec { get; }

        /// <summary>The alignment shape of a placed text group on its current lane spec.</summary>
        public static AlignmentTextShape FromGroup(PlacedTextGroup group, FontCatalog catalog)
        {
            return new AlignmentTextShape(LinesOf(group, catalog), group.Lanes);
        }

        /// <summary>The alignment shape of the editor's line boxes: the text extent of each line,
        /// or the box extent from the lane start when there is no text yet.</summary>
        public static AlignmentTextShape FromEditor(IEnumerable<EditorLineBox> boxes, TextLaneSpec spec,
            TextFont font, bool hasText)
        {
            return new AlignmentTextShape(boxes.Select(b => hasText
                ? LiveLine(b.Band, b.BandBottom, b.TextStartX, b.TextEndX, font)
                : LiveLine(b.Band, b.BandBottom, b.Lane.StartX, b.BoxEndX, font)), spec);
        }

        /// <summary>The ink lines of every member of a placed text group.</summary>
        public static IReadOnlyList<Line> LinesOf(PlacedTextGroup group, FontCatalog catalog)
        {
            TextFont font = DrawingFont(group.Style, catalog);
            bool legacy = IsLegacy(group);
            return group.Members.Select(m => LineOf(m, font, legacy)).ToArray();
        }

        /// <summary>One member's ink line. A legacy member's band reaches down to its stored
        /// rect's bottom plus two points when that lies below the glyph band.</summary>
        public static Line LineOf(PlacedTextMember member, TextFont font, bool legacy = false)
        {
            RectD band = GlyphBand(member, font, legacy);
            if (legacy)
            {
                // For a legacy member whose stored rect bottom is 10 and glyph band bottom is 14,
                // the band is stretched down to 12.
                double minY = member.Rect.MinY + 2;
                if (minY < band.MinY)
                {
                    band = new RectD(band.MinX, minY, band.Width, band.MaxY - minY);
                }
            }
            // The baseline still comes from the glyph origin, not the stretched band.
            var (_, baseline) = PlacedTextBuilder.GlyphOrigin(member.Rect, font);
            return new Line(member.Line, band, baseline);
        }

        /// <summary>The glyph band of one member: ascender to descender around its baseline,
        /// measured text width when the face is resolved, the stored text end otherwise.</summary>
        public static RectD GlyphBand(PlacedTextMember member, TextFont font, bool legacy = false)
        {
            var (originX, baseline) = PlacedTextBuilder.GlyphOrigin(member.Rect, font);
            // Ascender and descender are rounded up, so the ink band never falls short of the font
            // metrics.
            double top = baseline + TextFont.Ceil(font.Ascender);
            double bottom = baseline - TextFont.Ceil(-font.Descender);
            // Legacy text or an unresolved face cannot be measured, so the stored text end is
            // used, kept at least one point past the origin.
            double endX = legacy || !font.Face.IsResolved
                ? Math.Max(originX + 1, PlacedTextBuilder.TextEndX(member.Rect))
                : originX + Math.Max(1, TextFont.Ceil(font.Width(member.Contents)));
            return new RectD(originX, bottom, endX - originX, top - bottom);
        }

        /// <summary>The visual bounds of a text object: the union of its members' glyph bands.</summary>
        public static RectD VisualBounds(PlacedTextGroup group, FontCatalog catalog)
        {
            TextFont font = DrawingFont(group.Style, catalog);
            bool legacy = IsLegacy(group);
            return group.Members.Aggregate(RectD.Null, (acc, m) => acc.Union(GlyphBand(m, font, legacy)));
        }

        /// <summary>The metrics font a placed style draws with.</summary>
        public static TextFont DrawingFont(PlacedTextStyle style, FontCatalog catalog)
        {
            return new TextFont(catalog.MetricsFace(style.Face), style.Size);
        }

        /// <summary>Whether a group is a legacy group (its id starts with <see cref="LegacyIdPrefix" />).</summary>
        public static bool IsLegacy(PlacedTextGroup group)
        {
            return group.Id.StartsWith(LegacyIdPrefix, StringComparison.Ordinal);
        }

        /// <summary>A line built from live band geometry: the baseline sits the font's inset above
        /// the band bottom.</summary>
        public static Line LiveLine(int band, double bandBottom, double startX, double textEndX, TextFont font)
        {
            // The baseline is derived from the band bottom, so live lines line up with lines
            // placed from stored rects only when the inset matches.
            double baseline = bandBottom + font.BaselineInset;
            double top = baseline + TextFont.Ceil(font.Ascender);
            double bottom = baseline - TextFont.Ceil(-font.Descender);
            // Width is floored at zero so an end before the start gives an empty line instead of a
            // negative rect.
            return new Line(band, new RectD(startX, bottom, Math.Max(0, textEndX - startX), top - bottom), baseline);
        }

        /// <summary>The alignment element of this shape at rest.</summary>
        public GuideElement? Element => ElementOf(Lines);

        /// <summary>Whether `candidate` is this shape's own spec: lane count, pitch, first band
        /// bottom and every lane's start and end unchanged (to rounding).</summary>
        public bool IsStart(TextLaneSpec candidate)
        {
            // Pitch is compared exactly while positions allow 0.001 of rounding.
            if (candidate.Lanes.Count != Spec.Lanes.Count
                || candidate.Pitch != Spec.Pitch
                || Math.Abs(candidate.FirstBottomY - Spec.FirstBottomY) > 0.001) return false;
            for (int i = 0; i < candidate.Lanes.Count; i++)
            {
                if (Math.Abs(candidate.Lanes[i].StartX - Spec.Lanes[i].StartX) > 0.001 ||
                    Math.Abs(candidate.Lanes[i].EndX - Spec.Lanes[i].EndX) > 0.001) return false;
            }
            return true;
        }

        /// <summary>The alignment element at a moved spec: every line shifted by its lane's
        /// horizontal move and by the first band's vertical move.</summary>
        public GuideElement? ElementFor(TextLaneSpec moved)
        {
            // Vertical movement comes only from the first band bottom, so every line shifts by the
            // same dy.
            double dy = moved.FirstBottomY - Spec.FirstBottomY;
            return ElementOf(Lines.Select(line =>
            {
                // Each line moves by its own lane's start change, so lanes moved independently
                // shift their lines independently.
                double dx = moved.Lane(line.Band).StartX - Spec.Lane(line.Band).StartX;
                return new Line(line.Band, line.Rect.Offset(dx, dy), line.Baseline + dy);
            }));
        }

        /// <summary>The alignment element of a stacked set of ink lines: the UNION of every
        /// line's ink, baseline from the FIRST line.</summary>
        public static GuideElement? ElementOf(IEnumerable<Line> lines)
        {
            // Ordering again makes the first line the top band regardless of the caller's order.
            Line[] ordered = lines.OrderBy(l => l.Band).ToArray();
            if (ordered.Length == 0) return null;
            RectD union = ordered.Aggregate(RectD.Null, (acc, l) => acc.Union(l.Rect));
            // A union that stays null, for example when every line rect is null, yields no
            // element.
            return union.IsNull ? null : new GuideElement(union, ordered[0].Baseline);
        }

        /// <summary>
        /// One alignment line's ink in document space.
        /// </summary>
        public readonly record struct Line(int Band, RectD Rect, double Baseline);

        /// <summary>
        /// <paramref name="spec" /> snapped to the other elements. Text whose ink already passes
        /// the right margin does not snap. Each snap is clamped; an axis whose clamped ink does
        /// not land where the snap intended is dropped and the search continues on the rest.
        /// A result equal to this shape's own spec returns that spec.
        /// </summary>
        public (TextLaneSpec, GuideResult) Snapped(TextLaneSpec spec, IReadOnlyList<GuideElement> others,
            RectD page, double threshold, Func<TextLaneSpec, TextLaneSpec> clamp)
        {
            if (ElementFor(spec) is not { } element) return (spec, GuideResult.None);
            page = GuideGeometry.Standardized(page);
            // The right limit is 24 points inside the page edge, but never left of 24 points past
            // the left edge, so narrow pages keep a non-negative span.
            double maxX = Math.Max(page.MinX + 24, page.MaxX - 24);
            // Ink already past that limit would be pulled back by any snap, so no snap is offered.
            if (element.Rect.MaxX > maxX + 0.01) return (spec, GuideResult.None);
            var alignPage = new RectD(page.MinX, page.MinY, Math.Max(0, maxX - page.MinX), page.Height);
            GuideAxes allowed = GuideAxes.Both;
            while (allowed != GuideAxes.None)
            {
                var done = SmartGuides.Snap(
                    element, others, page, threshold, alignPage, allowed);
                // Once no axis snaps, the original spec is returned unchanged.
                if (done.Snapped == GuideAxes.None) return (spec, GuideResult.None);

                // The clamp may move the spec away from the snap; the clamped result is checked
                // against the intended ink below.
                var snapped = clamp(spec.Shift(done.Dx, done.Dy));
                if (ElementFor(snapped) is not { } finishedElement) return (spec, GuideResult.None);
                var finished = finishedElement.Rect;
                var intended = element.Rect.Offset(done.Dx, done.Dy);
                GuideAxes failed = GuideAxes.None;
                if (Math.Abs(finished.MinX - intended.MinX) > 0.01 || Math.Abs(finished.MaxX - intended.MaxX) > 0.01)
                    failed |= GuideAxes.X;
                if (Math.Abs(finished.MinY - intended.MinY) > 0.01 || Math.Abs(finished.MaxY - intended.MaxY) > 0.01)
                    failed |= GuideAxes.Y;
                // Only axes that both snapped and were moved by the clamp count as declined.
                GuideAxes declined = failed & done.Snapped;
                if (declined == GuideAxes.None)
                {
                    // Returning the stored spec when nothing really moved lets callers detect a
                    // no-op by identity.
                    var result = IsStart(snapped) ? Spec : snapped;
                    return (result, done);
                }

                // The axes the clamp declined are dropped; the search continues on the others.
                allowed &= ~declined;
            }
            // Reached only when every axis was declined.
            return (spec, GuideResult.None);
        }

        public bool Equals(AlignmentTextShape? other)
        {
            return other is not null &&
                Spec.Equals(other.Spec) &&
                Lines.SequenceEqual(other.Lines);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as AlignmentTextShape);
        }

        public override int GetHashCode()
        {
            // Only the line count is hashed so the hash stays consistent with the exact, ordered
            // line comparison in Equals.
            return HashCode.Combine(Spec, Lines.Count);
        }
    }
}
