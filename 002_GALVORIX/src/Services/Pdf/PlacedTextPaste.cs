using System;
using System.Collections.Generic;
using Galvorix.Core;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using static Galvorix.Core.Text.TextEditing;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Turns pasted text into a placed text group, taking the clipboard payload's style and
/// lane layout when it carries them.
/// </summary>
public static class PlacedTextPaste
{
    /// <summary>Unifies line endings to \n and expands tabs to four spaces.</summary>
    public static string Normalize(string text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");

    /// <summary>
    /// Builds one group at <paramref name="x"/>/<paramref name="y"/> in page points. With a
    /// payload, its style applies: a face that does not resolve on <paramref name="catalog"/>
    /// becomes the system default, and a size outside (0, 400] falls back to
    /// <paramref name="sticky"/>'s. Returns null when no member was built.
    /// </summary>
    public static PlacedTextGroup? Build(int pageIndex, string text,
        double x, double y, RectD page, ClipboardPayload? payload,
        PlacedTextStyle sticky, FontCatalog catalog, IReadOnlyList<RuledLine>? rules = null)
    {
        // Without a payload the sticky style is used unchanged. A payload face that does not
        // resolve becomes the empty face, and a missing color becomes black.
        var style = payload is null
            ? sticky
            : new PlacedTextStyle(
                catalog.Resolve(payload.FontName ?? "") is null ? "" : payload.FontName ?? "",
                payload.FontSize is > 0 and <= 400 ? payload.FontSize : sticky.Size,
                payload.Color ?? "#000000");
        // The empty face resolves through ResolveOrSystem, so unresolved faces still get a usable
        // font.
        var font = new TextFont(catalog.ResolveOrSystem(style.Face), style.Size);
        var spec = payload is not null ? TextLaneSpec.Decode(payload.Lanes) : null;
        var rebased = false;
        TextLaneSpec lanes;
        if (spec is not null && !spec.IsUniform)
        {
            // Re-origin the copied lanes at the click, keeping every lane width.
            var pitch = spec.ResolvedPitch(font);
            // Shifts the lanes so the first lane starts at the click x, with the first line's
            // bottom one pitch below the click y, then clamps the result to the page.
            lanes = spec.Shift(x - spec.Lane(0).StartX, y - pitch - spec.FirstBottomY).Clamp(page);
            rebased = true;
        }
        else
        {
            // A click inside a ruled row takes that row's lanes.
            var (detected, ruled) = RuledLineDetector.Spec(x, y, font, page, rules ?? []);
            lanes = detected;
            if (!ruled && spec is not null)
            {
                // Unruled: one lane at the click, at least the copied width and 24pt,
                // slid back inside the page when it would overhang the right edge.
                const double defaultWidth = 24;
                // For example, a copied width of 10 becomes 24, and a copied width of 100 stays
                // 100.
                double width = Math.Max(defaultWidth, spec.Lane(0).Width);
                // The lane may end no closer than 24pt to the page's right edge.
                var right = page.MaxX - defaultWidth;
                var end = Math.Min(lanes.Lane(0).StartX + width, right);
                var start = Math.Max(page.MinX, end - width);
                // Keeps the lane at least 24pt wide even after it is clamped at the page's left
                // edge.
                lanes = lanes.WithLanes([new TextLane(start, Math.Max(end, start + defaultWidth))]);
                rebased = true;
            }
        }
        // The copied width is only kept when the lanes came from the payload, never for lanes
        // taken from a ruled row.
        bool keepWidth = (payload?.WidthSet is true) && rebased;
        var group = PlacedTextBuilder.Build(pageIndex, PlacedTextGroup.NewId(), text,
            style, lanes, page, catalog, payload?.Alignment ?? TextBoxAlignment.Left,
            keepWidth, null,
            border: payload?.Border);
        // Returns null, not an empty group, so the caller adds nothing.
        return group.Members.Count == 0 ? null : group;
    }
}
