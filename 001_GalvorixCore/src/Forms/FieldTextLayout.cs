namespace Galvorix.Core.Forms;

using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

public sealed record FieldLine(string Text, double X, double Baseline, int Band, double Width);

/// <summary>Where a field's value is set: its face, and one pen position per written line. A line's <see cref="FieldLine.X"/> is
/// the pen's start — where <see cref="TextFont.Width"/> says the paper gets marked — so the same number drives the glyphs,
/// the cursor and the editor's mirror, with no two of them left to agree.</summary>
public sealed record FieldValueLayout(TextFont Font, IReadOnlyList<FieldLine> Lines, RectD Clip)
{
    public bool IsEmpty => this.Lines.Count == 0;

    /// <summary>The first line's baseline, or NaN when nothing is written.</summary>
    public double Baseline => this.Lines.Count > 0 ? this.Lines[0].Baseline : double.NaN;

    /// <summary>The first line's pen start, or NaN when nothing is written. An alignment is applied per line as it is
    /// set (<see cref="FieldLine.X"/>), because a centred or right-aligned line's width is the text's own.</summary>
    public double X => this.Lines.Count > 0 ? this.Lines[0].X : double.NaN;
}

/// <summary>Where a text field's value goes, shared so the editor mirror and the saved
/// appearance agree. The line grid is a <see cref="TextLaneSpec"/> with one lane, and a
/// multi-line value's words pack into <see cref="LaneTextLayout"/>'s lanes; a single-line
/// value is set on one line centred in the box.</summary>
public static class FieldTextLayout
{
    public const double TextInset = 3;
    public const double BackgroundInset = 1;

    /// <summary>The size used when a field gives no size of its own.</summary>
    public const double UnsizedFontSize = 12;

    /// <summary>Whether a widget takes the click that stages an edit: a text field with somewhere to type — not read-only,
    /// not a comb`s one-glyph boxes, not a password.</summary>
    public static bool TakesInPlaceEditor(string fieldType, TextFieldFormat format) =>
        fieldType == "Tx" && !format.IsReadOnly && !format.IsComb && !format.IsPassword;

    /// <summary>The face a field is set in and the size its text takes — the size the form asks for, or one the box fixes.</summary>
    public static TextFont Font(RectD box, TextFieldFormat format, FontCatalog catalog)
    {
        // A zero, negative, NaN or infinite size falls back to 12.
        var asked = format.FontSize > 0 && double.IsFinite(format.FontSize) ? format.FontSize : UnsizedFontSize;
        // A size under 4 or taller than the box drops to the system face sized from the box, e.g.
        // a 15 pt box gets round(9.3) = 9.
        return asked >= 4 && asked <= box.Height
            ? new TextFont(Face(format, catalog), asked)
            : new TextFont(catalog.System, SystemSize(box.Height));
    }

    /// <summary>The system face's size for a box of this height: 0.62 of the height, rounded, no smaller than 6 and
    /// capped at the conventional 12.</summary>
    public static double SystemSize(double boxHeight) =>
        Math.Min(UnsizedFontSize, Math.Max(6,
            Math.Round(boxHeight * 0.62, MidpointRounding.AwayFromZero)));

    /// <summary>The face a field names — its own dictionary's, then a standard one looked up by family, then the default answer.</summary>
    public static FontFace Face(TextFieldFormat format, FontCatalog catalog)
    {
        // BaseFont is tried before the resource name; an empty result skips straight to the
        // default face.
        var name = format.BaseFont ?? format.FontResource;
        if (!string.IsNullOrEmpty(name)) {
            if (catalog.Resolve(name) is { } named) {
                return named;
            }

            if (StandardFamily(name) is { } family && catalog.Resolve(family) is { } standard) {
                return standard;
            }
        }

        // The system face answers only when the catalog holds no Helvetica.
        return catalog.Resolve("Helvetica") ?? catalog.System;
    }

    /// <summary>The standard face a font name conventionally stands for — <c>Helv</c> and the usual vendors` names — or <see langword="null"/>.</summary>
    public static string? StandardFamily(string name)
    {
        // Spaces are dropped so "Times New Roman" and "TimesNewRoman" match alike.
        var compact = name.Replace(" ", "", StringComparison.Ordinal);
        // Checked before "Arial" etc.; the first matching prefix wins, so order matters only where
        // prefixes overlap.
        if (compact.Equals("Helv", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase)) {
            return "Helvetica";
        }

        if (compact.StartsWith("Arial", StringComparison.OrdinalIgnoreCase)) {
            return "ArialMT";
        }

        if (compact.StartsWith("Times", StringComparison.OrdinalIgnoreCase)) {
            return "TimesNewRomanPSMT";
        }

        if (compact.StartsWith("Cour", StringComparison.OrdinalIgnoreCase)) {
            return "CourierNewPSMT";
        }

        return compact.StartsWith("Georgia", StringComparison.OrdinalIgnoreCase) ? "Georgia" : null;
    }

    /// <summary>The writing lane — 3 pt of padding to either side of the box.</summary>
    public static TextLane Lane(RectD box) => new(
        StartX: box.MinX + TextInset,
        EndX: Math.Max(box.MinX + TextInset + 24, box.MaxX - TextInset));

    /// <summary>The line grid for a field: one lane at the font's pitch. A multi-line field's first line starts under the
    /// top padding; a single-line field's one line is centred vertically in the box.</summary>
    public static TextLaneSpec Spec(RectD box, TextFont font, bool multiline) => new(
        lanes: new[] { Lane(box) },
        pitch: font.Pitch,
        firstBottomY: multiline ? box.MaxY - TextInset - font.Pitch : box.MidY - font.Pitch / 2);

    /// <summary>The vertical band words may fill — the field's own interior. A single-line
    /// field keeps the one lane its centring left; a multi-line field keeps the box inset
    /// top and bottom by the text padding.</summary>
    public static RectD Floor(RectD box, TextLaneSpec spec, TextFont font, bool multiline) =>
        multiline
            ? box.Inset(0, TextInset)
            : new(box.MinX, spec.FirstBottomY, box.Width, spec.ResolvedPitch(font));

    /// <summary>The pen's start for a line of <paramref name="width"/>: the alignment applied per line. Left is the lane's
    /// edge; centred sits on the box's middle; right ends at the right padding, so the same geometry the glyphs are drawn
    /// with (<see cref="FieldLine.X"/>) holds for the glyphs, the cursor and the mirror alike.</summary>
    public static double StartX(RectD box, double width, FieldAlignment alignment) => alignment switch
    {
        FieldAlignment.Center => box.MidX - width / 2,
        FieldAlignment.Right => box.MaxX - TextInset - width,
        _ => box.MinX + TextInset,
    };

    /// <summary>The value as shown: a multi-line field's line breaks normalised to <c>\n</c>, a single-line field's
    /// line breaks turned into spaces.</summary>
    public static string DisplayValue(string raw, bool multiline) => multiline
        ? raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
        : raw.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>The text the editing box starts with — the same as <see cref="DisplayValue"/>.</summary>
    public static string EditableValue(string raw, bool multiline) => DisplayValue(raw, multiline);

    /// <summary>The text the editor keeps from the box it reads. A single-line field's line breaks are folded to spaces,
    /// and line breaks at either end are trimmed: <c>\n</c> <c>\r</c> VT FF NEL LS PS.</summary>
    public static string CommitValue(string typed, bool multiline) =>
        (multiline ? typed : typed.Replace('\n', ' ').Replace('\r', ' '))
        .Trim('\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029');

    /// <summary>The field's own <c>/MaxLen</c> applied to what it may hold, trimmed back so a pair of UTF-16 units the cut
    /// would leave apart is dropped whole.</summary>
    public static string ClipToMaxLength(string text, int? maxLength)
    {
        if (maxLength is > 0 && text.Length > maxLength) {
            var end = maxLength.Value;
            // If the cut lands between a high and low surrogate, the high one is dropped too, so
            // the result is one unit shorter than maxLength.
            if (char.IsHighSurrogate(text[end - 1])) {
                end--;
            }

            return text[..end];
        }

        return text;
    }

    /// <summary>Whether Return finishes editing the field: only for a single-line field, since a multi-line one takes
    /// Return as a line break.</summary>
    public static bool ReturnFinishes(TextFieldFormat format) => !format.IsMultiline;

    /// <summary>Whether the field may offer the ranked-words strip: only a <c>Left</c>-aligned box, since on a centred or
    /// right-aligned box the popup would cover the text being set.</summary>
    public static bool OffersFavorites(TextFieldFormat format) => format.Alignment == FieldAlignment.Left;

    /// <summary>The field's settled layout: the one set of numbers the editor mirror, the minted appearance, the form bake
    /// and the caret all read. A single-line value is one line at its measured width (<see cref="TextFont.Width"/>);
    /// a multi-line value is wrapped onto the lane's lines by <see cref="LaneTextLayout"/>. Each line's pen start is
    /// aligned by the field's quadding (<see cref="StartX"/>).</summary>
    public static FieldValueLayout Layout(RectD box, TextFieldFormat format, string value, FontCatalog catalog)
    {
        var font = Font(box, format, catalog);
        var multiline = format.IsMultiline;
        var display = DisplayValue(value, multiline);
        // A value of only spaces or breaks lays out no lines, so X and Baseline read NaN.
        if (string.IsNullOrWhiteSpace(display)) {
            return new(font, Array.Empty<FieldLine>(), box);
        }

        // A single-line field is one line. The advance number is the glyph's own layout
        // width (TextFont.Width) — the pen advance and the drawn width in one number.
        var spec = Spec(box, font, multiline);
        if (!multiline) {
            var width = font.Width(display);
            return new(font, new[] { new FieldLine(display, StartX(box, width, format.Alignment), spec.FirstBottomY + font.BaselineInset, 0, width) }, box);
        }

        // Wrapping is always done left-aligned; the field's alignment is reapplied per line from
        // each line's own width below.
        var laid = LaneTextLayout.Layout(
            display, font, spec, Floor(box, spec, font, multiline), TextBoxAlignment.Left, widthSet: false);
        return new(font, laid.Select(l => new FieldLine(
                l.Text, StartX(box, l.Width, format.Alignment), l.BottomY + font.BaselineInset, l.Band, l.Width))
            .ToList(), box);
    }

    /// <summary>The cursor's order through a page's fields: top to bottom, left to right, which on an
    /// upright page is how a form is read. Rects are compared by their tops, and tops within 2 pt
    /// count as one row; within that row the left edge decides.</summary>
    public static IReadOnlyList<T> TabOrder<T>(IEnumerable<T> fields, Func<T, RectD> rect)
    {
        var ordered = new List<T>();
        // Insertion sort: a field moves back only past ones it rises above, so fields that tie
        // keep their input order.
        foreach (var field in fields) {
            // Move back past every field this one comes before.
            var position = ordered.Count;
            // Rises is not transitive across the 2 pt tolerance, so the result can depend on input
            // order when tops drift by steps under 2 pt.
            while (position > 0 && Rises(rect(field), rect(ordered[position - 1]))) {
                position--;
            }

            ordered.Insert(position, field);
        }

        return ordered;
    }

    /// <summary>Which index a cursor press from <paramref name="current"/> lands on in an order of <paramref name="count"/>
    /// fields, or nothing when there is nowhere to go: there is no current one, or the press has run off either end of
    /// the order.</summary>
    public static int? NextInTabOrder(int current, int count, bool backwards)
    {
        var next = backwards ? current - 1 : current + 1;
        // Returns null at either end rather than wrapping; a current index out of range also
        // yields null.
        return current < 0 || current >= count || next < 0 || next >= count ? null : next;
    }

    /// <summary>
    /// Tops more than 2 pt apart: the higher one (greater MaxY in PDF space) goes first; otherwise
    /// the smaller left edge does.
    /// </summary>
    internal static bool Rises(RectD a, RectD b) =>
        Math.Abs(a.MaxY - b.MaxY) > 2 ? a.MaxY > b.MaxY : a.MinX < b.MinX;
}
