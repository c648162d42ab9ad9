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
    /// One alignment target: its kind, its box, an optional baseline, the identity that
    /// lets a gesture exclude its own targets, and whether it is hidden.
    /// </summary>
    public sealed record GuideTarget(GuideTargetKind Kind, RectD Box, double? Baseline = null,
        object? Identity = null, bool Hidden = false)
    {
        /// The alignment shape of one placed-text group: the ink union of its lines, with the
        /// baseline of the first line, identified by the group id.
        public static GuideTarget ForPlacedText(PlacedTextGroup group, FontCatalog catalog)
        {
            // An empty group yields no element, so the target falls back to a null box, which
            // Elements later drops as unusable.
            GuideElement? element = AlignmentTextShape.FromGroup(group, catalog).Element;
            return new GuideTarget(
                GuideTargetKind.PlacedText,
                element?.Rect ?? RectD.Null,
                element?.Baseline,
                group.Id);
        }

        /// A line target whose box is the segment's bounds padded by half the stroke weight.
        public static GuideTarget ForLine((double X, double Y) start, (double X, double Y) end, double weight,
            object? identity = null, bool hidden = false)
        {
            // Hidden and identity pass through unchanged so Elements can filter line targets.
            return new GuideTarget(GuideTargetKind.Line, AlignmentGuideTargets.LineBox(start, end, weight), Identity: identity, Hidden: hidden);
        }
    }

    /// <summary>
    /// Shared rules for alignment: which modifiers suspend alignment (<see cref="IsSuspended" />),
    /// which targets participate (<see cref="Elements" />), and how a stroke's alignment box
    /// is bounded (<see cref="LineBox" />).
    /// </summary>
    public static class AlignmentGuideTargets
    {
        /// <summary>Whether the modifiers suspend alignment for one gesture.</summary>
        public static bool IsSuspended(GuideModifiers modifiers) => (modifiers & GuideModifiers.Control) != 0;

        /// <summary>
        /// The alignment elements of the given targets: targets whose identity is excluded are
        /// skipped; text targets take part whenever their box is usable, carrying their baseline;
        /// other targets take part when they are visible, of a counting kind, usable and not
        /// empty in both directions.
        /// </summary>
        public static IReadOnlyList<GuideElement> Elements(
            IEnumerable<GuideTarget> targets, IEnumerable<object>? excluding = null)
        {
            // Null identities are dropped here, so a target with no identity can never be
            // excluded.
            var excluded = new HashSet<object>();
            if (excluding is not null)
            {
                foreach (object? identity in excluding)
                {
                    if (identity is not null) excluded.Add(identity);
                }
            }

            var elements = new List<GuideElement>();
            foreach (var target in targets)
            {
                // Null targets are skipped rather than failing the whole list.
                if (target is null || (target.Identity is { } id && excluded.Contains(id))) continue;
                // Boxes are standardized first so the usability and extent tests see non-negative
                // width and height.
                var box = GuideGeometry.Standardized(target.Box);
                // Text bypasses the hidden, kind and extent checks: a usable text box always takes
                // part, even when hidden.
                if (target.Kind == GuideTargetKind.PlacedText)
                {
                    if (GuideGeometry.IsUsable(box))
                        elements.Add(new GuideElement(box, target.Baseline));
                    continue;
                }
                // Non-text targets must be visible, of a kind Counts accepts, and usable.
                if (target.Hidden || !Counts(target.Kind) || !GuideGeometry.IsUsable(box)) continue;
                // A box without extent in either direction carries nothing to align against.
                if (box.Width <= 0 && box.Height <= 0) continue;
                // Only text carries a baseline; every other element is box-only.
                elements.Add(new GuideElement(box));
            }
            return elements;
        }

        /// <summary>Whether a target kind aligns at all.</summary>
        public static bool Counts(GuideTargetKind kind) => kind switch
        {
            GuideTargetKind.PlacedText or
            GuideTargetKind.Line or
            GuideTargetKind.FreeText or
            GuideTargetKind.Shape or
            GuideTargetKind.Stamp => true,
            _ => false,
        };

        /// <summary>The alignment box of a straight stroke: its bounds, each side padded by half
        /// the stroke weight.</summary>
        public static RectD LineBox((double X, double Y) start, (double X, double Y) end, double weight)
        {
            // Min and Abs make the box independent of stroke direction, so start and end may be
            // swapped.
            var box = new RectD(
                Math.Min(start.X, end.X),
                Math.Min(start.Y, end.Y),
                Math.Abs(end.X - start.X),
                Math.Abs(end.Y - start.Y));
            // A negative inset grows each side by half the weight; a horizontal segment from
            // (0,10) to (20,10) at weight 2 gives x -1..21, y 9..11.
            return box.Inset(-weight / 2, -weight / 2);
        }
    }
}
