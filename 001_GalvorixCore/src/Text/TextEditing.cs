using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Text;

/// <summary>
/// Editing semantics for the text editor: the Tab step, Shift+Tab outdenting
/// and the clipboard round-trip of a <see cref="PlacedTextGroup"/>.
/// </summary>
public static class TextEditing
{
    /// <summary>One Tab step: four spaces.</summary>
    public const string Indent = "    ";

    /// <summary>Shift+Tab's reverse tab: strips up to one tab stop — <see
    /// cref="Indent"/> — of spaces directly before the caret. Returned as the
    /// [start, length] of the text to drop; a length of 0 means nothing
    /// changes.</summary>
    public static (int Start, int Length) OutdentRange(string text, int caret)
    {
        // The caret is clamped into [0, text.Length] first, so a caret of -3 reads as 0 and one
        // past the end reads as text.Length.
        int at = Math.Min(Math.Max(caret, 0), text.Length), start = at;
        // Stops at four spaces or at the first non-space; with "a      " and the caret at 7, start
        // ends at 3 and the range is (3, 4).
        while (start > 0 && at - start < Indent.Length && text[start - 1] == ' ')
            start--;
        return (start, at - start);
    }

    /// <summary>The clipboard envelope for a text group as JSON: text,
    /// fontSize, lanes, fontName and color always; the border when there is
    /// one, the alignment when its codec writes one, and widthSet only when
    /// the width is set.</summary>
    public static string EncodeClipboard(PlacedTextGroup group)
    {
        // The required members come first and are always written, so DecodeClipboard can rely on
        // text, fontSize and lanes being present.
        var parts = new Dictionary<string, object?>
        {
            ["text"] = group.Text,
            ["fontSize"] = group.Style.Size,
            ["lanes"] = group.Lanes.Encode(),
            ["fontName"] = group.Style.Face,
            ["color"] = group.Style.Ink,
        };
        if (group.Border is { } border)
            parts["border"] = TextBorderCodec.Encode(border);
        if (TextBoxAlignmentCodec.Encode(group.Alignment) is { } align)
            parts["align"] = align;
        if (group.WidthSet)
            parts["widthSet"] = true;

        return JsonSerializer.Serialize(parts);
    }

    /// <summary>The envelope decoded back — the inverse of <see
    /// cref="EncodeClipboard"/>. <c>Lanes</c> is the encoded lanes string as
    /// it was written.</summary>
    public sealed record ClipboardPayload(string Text, double FontSize, string Lanes, string? FontName, string? Color)
    {
        public TextBorder? Border { get; init; }
        public TextBoxAlignment Alignment { get; init; } = default;
        public bool WidthSet { get; init; }
    }

    /// <summary>Null when <paramref name="json"/> is empty, not JSON, or lacks
    /// a string text, a numeric fontSize or a string lanes member.</summary>
    public static ClipboardPayload? DecodeClipboard(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Any of the three required members missing or of the wrong kind yields null rather
            // than a partial payload.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("fontSize", out var size) || size.ValueKind != JsonValueKind.Number ||
                !root.TryGetProperty("lanes", out var lanes) || lanes.ValueKind != JsonValueKind.String)
                return null;

            // Optional members: absent or of the wrong kind reads as absent.
            var fontName = root.TryGetProperty("fontName", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            var color = root.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            var border = root.TryGetProperty("border", out var b) && b.ValueKind == JsonValueKind.String ? TextBorderCodec.Decode(b.GetString()) : null;
            // An absent or non-string align reads as the default alignment, which matches an
            // envelope written without an align member.
            var align = root.TryGetProperty("align", out var a) && a.ValueKind == JsonValueKind.String ? TextBoxAlignmentCodec.Decode(a.GetString()) : default;
            // Only a JSON true counts; false, a string "true" or an absent member all read as
            // false.
            var widthSet = root.TryGetProperty("widthSet", out var w) && w.ValueKind == JsonValueKind.True;

            // The null-forgiving operators hold because the kind checks above guarantee string
            // values.
            return new ClipboardPayload(text.GetString()!, size.GetDouble(), lanes.GetString()!, fontName, color)
            {
                Border = border,
                Alignment = align,
                WidthSet = widthSet,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
