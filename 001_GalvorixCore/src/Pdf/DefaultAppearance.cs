using System.Globalization;
using Galvorix.Core.Color;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pdf;

/// <summary>
/// The font, size and colour a field's /DA string sets up.
/// </summary>
public sealed record DefaultAppearance(string? FontName, double? FontSize, Rgb24? Color)
{
    public static DefaultAppearance? Read(PdfItem? item)
    {
        // A name (direct or behind a reference) is repaired to its fixed-point spelling; anything
        // else is read as a text string.
        var raw = item switch
        {
            PdfName name => RepairName(name.Value),
            PdfReference { Value: PdfNameObject nameObject } => RepairName(nameObject.Value),
            _ => PdfTextString.Read(item),
        };
        // Returns null only when the item is neither a name nor readable as a text string; an
        // empty or unparseable string still yields a record with all three parts null.
        return raw is not null ? Parse(raw) : null;
    }

    /// <summary>
    /// Adds the leading solidus when absent and decodes "#xx" escapes, one byte to one char (Latin-1).
    /// </summary>
    public static string RepairName(string name)
    {
        var cleaned = name.StartsWith('/') ? name : "/" + name;
        // Iterate to a fixed point: a decoded "#23" may itself start a new escape. Bounded by the pass cap.
        var s = cleaned;
        // Eight passes cap the work on names built from nested escapes; anything still escaped
        // after that is returned as it stands.
        for (var pass = 0; pass < 8; pass++)
        {
            var next = DecodeHexEscapes(s);
            if (next == s) break;
            s = next;
        }
        return s;
    }

    /// <summary>PDF §7.3.5 NameEscape: "#" + exactly two hex digits → one byte; every other byte passes through.</summary>
    private static string DecodeHexEscapes(string s)
    {
        if (s.IndexOf('#') < 0) return s;
        var bytes = new System.Collections.Generic.List<byte>(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // The check is i + 2 < s.Length, so a "#xx" escape in the last two characters is not
            // decoded and passes through byte by byte.
            if (c == '#' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
            {
                bytes.Add(byte.Parse(s.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                i += 2;
            }
            else if (c <= 0xFF)
            {
                bytes.Add((byte)c);
            }
            else
            {
                // A char above 0xFF cannot be one Latin-1 byte, so its UTF-8 bytes are kept; the
                // Latin-1 decode below then shows them as several chars.
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(c.ToString()));
            }
        }
        return System.Text.Encoding.Latin1.GetString(bytes.ToArray());
    }

    public static DefaultAppearance Parse(string da)
    {
        string? font = null;
        double? size = null;
        Rgb24? color = null;
        var stack = new System.Collections.Generic.List<string>();
        foreach (var token in Tokenize(da))
        {
            // Operands build up until an operator arrives; each operator reads only the tail of
            // the stack, so extra leading operands are ignored.
            if (!IsOperator(token)) { stack.Add(token); continue; }
            switch (token)
            {
                case "Tf":
                    if (stack.Count >= 2)
                    {
                        var name = stack[^2];
                        if (name.StartsWith('/')) font = name[1..];   // Latin-1 content throughout; no UTF-8 re-decode
                        if (TryNum(stack[^1], out var s)) size = s;
                    }
                    break;
                case "g":
                    if (stack.Count >= 1 && TryNum(stack[^1], out var gray))
                        color = GenericRgb.ToSrgb(gray, gray, gray);
                    break;
                case "rg":
                    if (stack.Count >= 3 && TryNum(stack[^3], out var red) && TryNum(stack[^2], out var green) && TryNum(stack[^1], out var blue))
                        color = GenericRgb.ToSrgb(red, green, blue);
                    break;
                // CMYK goes to RGB as (1 - c)(1 - k) per channel; for example c = 0.2, k = 0.5
                // gives a red of 0.8 × 0.5 = 0.4.
                case "k" when stack.Count >= 4 && TryNum(stack[^4], out var cyan) && TryNum(stack[^3], out var magenta) && TryNum(stack[^2], out var yellow) && TryNum(stack[^1], out var black):
                    color = GenericRgb.ToSrgb((1 - cyan) * (1 - black), (1 - magenta) * (1 - black), (1 - yellow) * (1 - black));
                    break;
            }
            // The stack is cleared after every operator, including unknown ones and ones whose
            // operands failed to parse, so no operand carries over to the next operator.
            stack.Clear();
        }
        return new DefaultAppearance(font, size, color);
    }

    private static bool TryNum(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

    /// <summary>
    /// Anything that does not start like a name, string or number counts as an operator, so stray
    /// tokens such as "[" also clear the stack.
    /// </summary>
    private static bool IsOperator(string t) => t.Length > 0 && t[0] != '/' && t[0] != '(' && !char.IsDigit(t[0]) && t[0] != '-' && t[0] != '+' && t[0] != '.';

    /// <summary>Token split for the Tf/rg/g/k stack reader only: whitespace and PDF delimiters
    /// separate tokens; names and literal strings are kept whole.</summary>
    private static System.Collections.Generic.List<string> Tokenize(string s)
    {
        var list = new System.Collections.Generic.List<string>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/')
            {
                var j = i + 1;
                while (j < s.Length && !char.IsWhiteSpace(s[j]) && "/[]()<>{}%".IndexOf(s[j]) < 0) j++;
                list.Add(s[i..j]); i = j; continue;
            }
            if (c == '(')
            {
                var depth = 1; var j = i + 1;
                while (j < s.Length && depth > 0)
                {
                    // A backslash skips the next char, so an escaped parenthesis does not change
                    // the depth.
                    if (s[j] == '\\') j++;
                    else if (s[j] == '(') depth++;
                    else if (s[j] == ')') depth--;
                    j++;
                }
                // An unclosed string runs to the end of the input; Min keeps the slice in range.
                list.Add(s[i..Math.Min(j, s.Length)]); i = j; continue;
            }
            {
                var j = i;
                while (j < s.Length && !char.IsWhiteSpace(s[j]) && "/[]()<>{}%".IndexOf(s[j]) < 0) j++;
                // A lone delimiter such as "[" becomes a one-char token, so the loop always moves
                // forward.
                if (j == i) j = i + 1;
                list.Add(s[i..j]); i = j;
            }
        }
        return list;
    }

    /// <summary>The /DA string for a placed-text widget: the stored face, the size truncated to a
    /// whole number and the ink colour.</summary>
    public static string ForPlacedText(string storedFace, double quantizedSize, Rgb24 ink) =>
        $"/{storedFace} {((long)quantizedSize).ToString(CultureInfo.InvariantCulture)} Tf {GenericRgb.DaColour(ink)}";
}
