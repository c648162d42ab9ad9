using System.Globalization;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Decodes placed Text Boxes from a page's annotations. A box is either a multi-line group
/// (<c>/BravelyTextGroup</c> shared by its lines) or a legacy one-line annotation without a token.
/// Membership is <see cref="PlacedTextMember"/> lines, one per physical visual line.
/// </summary>
public static class PlacedTextReader
{
    /// <summary>Present on every typed Text Box annotation.</summary>
    public const string KeyText = "/BravelyText";

    /// <summary>
    /// Opaque group token stored on each member line of a Text Box. Two lines share a token iff
    /// they are one source box. Legacy lines omit it and are read as one singleton per line.
    /// </summary>
    public const string KeyGroup = "/BravelyTextGroup";

    /// <summary>
    /// 0-based physical visual-line index within the group. Legacy one-line annotations omit it.
    /// </summary>
    public const string KeyLine = "/BravelyTextLine";

    /// <summary>The original full string a wrapped line slices; every member line duplicates it.</summary>
    public const string KeyFull = "/BravelyTextFull";

    /// <summary>The typed versioned TextLaneSpec (<c>/BravelyTextLanes</c>).</summary>
    public const string KeyLanes = "/BravelyTextLanes";

    /// <summary>Typed font descriptor (<c>/BravelyTextFont</c>).</summary>
    public const string KeyFont = "/BravelyTextFont";

    /// <summary>Optional typed visible border descriptor (<c>/BravelyTextBorder</c>).</summary>
    public const string KeyBorder = "/BravelyTextBorder";

    /// <summary>Typed alignment descriptor (<c>/BravelyTextAlign</c>). Absent = Left, the legacy layout.</summary>
    public const string KeyAlign = "/BravelyTextAlign";

    /// <summary>Whether the Text Box's width is user-set (<c>/BravelyTextWidthSet</c>).</summary>
    public const string KeyWidthSet = "/BravelyTextWidthSet";

    /// <summary>
    /// Every Text Box across the document, page by page.
    /// </summary>
    public static IReadOnlyList<PlacedTextGroup> Read(PdfDocument doc, FontCatalog catalog)
    {
        List<PlacedTextGroup> all = [];
        // Boxes come back in page order, then in each page's first-member annotation order.
        for (int p = 0; p < doc.PageCount; p++)
            all.AddRange(ReadPage(doc, p, catalog));
        return all;
    }

    /// <summary>
    /// The page's Text Boxes, one per file group. Legacy one-line annotations load as one-line Text Boxes.
    /// </summary>
    public static IReadOnlyList<PlacedTextGroup> ReadPage(PdfDocument doc, int pageIndex, FontCatalog catalog)
    {
        return FileGroups(doc.Pages[pageIndex], pageIndex)
            .Select(g => ToModel(g, pageIndex, catalog))
            .ToList();
    }

    /// <summary>Annotations array as a <see cref="PdfArray"/>, following one indirection when PDFsharp left one.</summary>
    internal static PdfArray? Annots(PdfPage page) => page.Elements["/Annots"] switch
    {
        PdfArray arr => arr,
        PdfReference { Value: PdfArray arr } => arr, // rare, but tolerate an indirect array
        _ => null,
    };

    /// <summary>The dictionary behind an annotations entry, following one indirection.</summary>
    internal static PdfDictionary? Resolve(PdfItem item) => item switch
    {
        PdfReference { Value: PdfDictionary d } => d,
        PdfDictionary d => d,
        _ => null,
    };

    /// <summary>True when <paramref name="annot"/> carries the Text Box marker.</summary>
    public static bool IsMember(PdfDictionary annot)
        => PdfTextString.Read(annot.Elements[KeyText]) == "1";

    /// <summary>
    /// Members of the page grouped into Text Boxes. Members with a <c>/BravelyTextGroup</c> token share one
    /// group per distinct token (one source Text Box). Members with no token (legacy lines / hand-rebuilt
    /// files) → one singleton group per member. Group order follows first member order.
    /// </summary>
    internal static List<FileGroup> FileGroups(PdfPage page, int pageIndex)
    {
        List<FileGroup> groups = [];
        Dictionary<string, FileGroup> byToken = new(StringComparer.Ordinal);
        Dictionary<string, int> legacyCounters = new(StringComparer.Ordinal);
        PdfArray? annots = Annots(page);
        if (annots == null) return groups;
        for (int i = 0; i < annots.Elements.Count; i++)
        {
            PdfItem item = annots.Elements[i];
            PdfDictionary? d = Resolve(item);
            // Annotations without the "1" marker, or entries that do not resolve to a dictionary,
            // are skipped, but the index i still counts them so AnnotIndex matches the position in
            // /Annots.
            if (d == null || !IsMember(d)) continue;
            FileMember m = ReadMember(d, item, i);
            // A null or empty token both count as legacy, so a stray empty /BravelyTextGroup never
            // merges unrelated lines into one box.
            if (!string.IsNullOrEmpty(m.GroupKey))
            {
                if (!byToken.TryGetValue(m.GroupKey, out FileGroup? g))
                {
                    g = new FileGroup { Id = m.GroupKey, Members = [] };
                    byToken[m.GroupKey] = g;
                    groups.Add(g);
                }
                g.Members.Add(m);
            }
            else
            {
                // Legacy one-line annotations (no token) load as singleton Text Boxes. A page can
                // hold two separately placed lines with identical content+rect: keying the Text Box
                // by that signature alone would merge them, so a per-page counter is appended on
                // signature collision.
                string legacy = LegacyId(pageIndex, m);
                // A missing key leaves n at 0, so the first line with a given signature keeps the
                // bare id and later identical lines get ":1", ":2" in annotation order, which
                // keeps ids stable across reloads of the same file.
                legacyCounters.TryGetValue(legacy, out int n);
                legacyCounters[legacy] = n + 1;
                groups.Add(new FileGroup
                {
                    Id = n == 0 ? legacy : $"{legacy}:{n}",
                    Legacy = true,
                    Members = [m],
                });
            }
        }
        // The original annotation index k is the tie-breaker because OrderBy on Line alone would
        // leave members that share a line number (including every line that omitted
        // /BravelyTextLine and read as 0) in an unspecified-looking order; pairing with k pins
        // annotation order.
        foreach (FileGroup g in groups)
        {
            // Sort member lines by /BravelyTextLine (then annotation order for ties) so wrapped runs
            // come back in lane order.
            List<FileMember> sorted = g.Members
                .Select((m, k) => (m, k))
                .OrderBy(t => t.m.Line)
                .ThenBy(t => t.k)
                .Select(t => t.m)
                .ToList();
            // The list is refilled in place rather than replaced because the group objects are
            // already referenced from byToken and groups.
            g.Members.Clear();
            g.Members.AddRange(sorted);
        }
        return groups;
    }

    /// <summary>Deterministic id for a legacy one-line annotation: page + content + rect.</summary>
    private static string LegacyId(int pageIndex, FileMember m)
    {
        // Invariant formatting with at most two decimals makes the id independent of the current
        // culture and of tiny float noise in the rect, e.g. 72.004 and 72.0 both print as 72.
        string key = FormattableString.Invariant($"{pageIndex}|{m.Contents}|{m.Rect.MinX:0.##}|{m.Rect.MinY:0.##}|{m.Rect.MaxX:0.##}|{m.Rect.MaxY:0.##}");
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // Only the first 8 hash bytes are kept, giving a 16-character hex suffix after "legacy:".
        return "legacy:" + Convert.ToHexString(hash, 0, 8);
    }

    private static FileMember ReadMember(PdfDictionary d, PdfItem item, int index)
    {
        // A missing or non-integer /BravelyTextLine reads as line 0, which sorts such lines first
        // in their group.
        int line = int.TryParse(PdfTextString.Read(d.Elements[KeyLine]), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v) ? v : 0;
        FileMember m = new()
        {
            Dict = d,
            AnnotsItem = item,
            AnnotIndex = index,
            GroupKey = PdfTextString.Read(d.Elements[KeyGroup]),
            Line = line,
        };
        m.Contents = PdfTextString.Read(d.Elements["/Contents"]) ?? "";
        RectD? rect = ReadRect(d);
        // A missing or malformed /Rect becomes an empty rect at the origin so the member still
        // loads instead of being dropped.
        m.Rect = rect ?? new RectD(0, 0, 0, 0);
        m.FullText = PdfTextString.Read(d.Elements[KeyFull]);
        m.LanesJson = PdfTextString.Read(d.Elements[KeyLanes]);
        // Font descriptor: typed /BravelyTextFont wins; otherwise the /DA is the fallback.
        m.FontKey = PdfTextString.Read(d.Elements[KeyFont]);
        m.Da = DefaultAppearance.Read(d.Elements["/DA"]);
        // Chrome descriptors, verbatim.
        m.BorderKey = PdfTextString.Read(d.Elements[KeyBorder]);
        m.AlignKey = PdfTextString.Read(d.Elements[KeyAlign]);
        m.WidthSetKey = PdfTextString.Read(d.Elements[KeyWidthSet]);
        return m;
    }

    /// <summary>
    /// <c>/Rect</c> [llx lly urx ury] as a Rect built from its edges; null when absent,
    /// the wrong arity, or non-numeric.
    /// </summary>
    public static RectD? ReadRect(PdfDictionary d)
    {
        PdfArray? arr = d.Elements["/Rect"] switch
        {
            PdfArray a => a,
            PdfReference { Value: PdfArray a } => a, // rare, but tolerate an indirect array
            _ => null,
        };
        // Exactly four numeric entries are required; any other count or any non-numeric entry
        // rejects the whole rect.
        if (arr == null || arr.Elements.Count != 4) return null;
        double[] v = new double[4];
        for (int i = 0; i < 4; i++)
            if (!TryNumber(arr.Elements[i], out v[i])) return null;
        return RectD.FromEdges(v[0], v[1], v[2], v[3]);
    }

    /// <summary>PdfSharp numeric items (direct or indirect) as double; false when not numeric.</summary>
    public static bool TryNumber(PdfItem item, out double value)
    {
        switch (item)
        {
            case PdfInteger i: value = i.Value; return true;
            case PdfReal r: value = r.Value; return true;
            case PdfLongInteger l: value = l.Value; return true;
            // Indirect numbers are accepted as well as direct ones because /Rect entries may be
            // stored as separate objects.
            case PdfReference { Value: PdfIntegerObject io }:
                value = io.Value; return true;
            case PdfReference { Value: PdfRealObject ro }:
                value = ro.Value; return true;
            default:
                value = 0; return false;
        }
    }

    /// <summary>One decoded file group -> Text Box model (see <see cref="FileGroups"/>).</summary>
    internal static PlacedTextGroup ToModel(FileGroup g, int pageIndex, FontCatalog catalog)
    {
        // Every group built by FileGroups has at least one member, so indexing the first one is
        // safe here; style, lanes and chrome come from that first line only.
        FileMember first = g.Members[0];

        // Typed font wins; otherwise the first member's /DA, with 12pt when it has no usable size.
        (string face, double size) font = PlacedTextStyle.ParseFontKey(first.FontKey)
            ?? (first.Da?.FontName ?? "", first.Da?.FontSize is > 0 ? first.Da.FontSize.Value : 12.0);
        // Black when the /DA carries no color.
        Rgb24 color = first.Da?.Color ?? Rgb24.Black;
        // A face of "" results when neither the typed font nor the /DA names one; only the size
        // falls back to 12pt.
        PlacedTextStyle style = new(font.face, font.size, color.Hex);

        // The joined string: the shared /BravelyTextFull (group), lines joined with "\n" otherwise; legacy uses its contents.
        string text = g.Legacy
            ? first.Contents
            : first.FullText ?? string.Join('\n', g.Members.Select(m => m.Contents));

        // Lane layout: the shared full /BravelyTextLanes (group); legacy or undecodable falls back to the single
        // /Rect lane so pre-lanes annotations stay editable at first-line metrics.
        TextLaneSpec? decoded = g.Legacy ? null : TextLaneSpec.Decode(first.LanesJson);
        // A group whose lanes fail to decode is handled the same as a legacy line, so it still
        // opens with a single lane over the first line's rect.
        TextLaneSpec lanes = decoded ?? LegacyLanes(first.Rect, style, catalog);

        return new PlacedTextGroup
        {
            PageIndex = pageIndex,
            Id = g.Id,
            SourceId = null, // a loaded Text Box has no source
            Text = text,
            Style = style,
            Lanes = lanes,
            Members = [.. g.Members.Select(m => new PlacedTextMember(m.Line, m.Contents, m.Rect))],
            KeepsAppearance = true,
            // Visible border / alignment / width read verbatim from the descriptors.
            Border = g.Legacy ? null : TextBorderCodec.Decode(first.BorderKey),
            Alignment = AlignmentOf(g),
            WidthSet = WidthSetOf(g),
        };
    }

    /// <summary>
    /// Decode the Text Box alignment from the group's first member's verbatim <c>/BravelyTextAlign</c>
    /// descriptor (legacy or empty group → Left, the legacy layout).
    /// </summary>
    internal static TextBoxAlignment AlignmentOf(FileGroup g)
        => g.Legacy || g.Members.Count == 0 ? TextBoxAlignment.Left : TextBoxAlignmentCodec.Decode(g.Members[0].AlignKey);

    /// <summary>
    /// Decode the Text Box's user-set width flag from the group's first member's verbatim
    /// <c>/BravelyTextWidthSet</c> descriptor.
    /// A user-set flag without a valid persisted lane layout decodes as fit-content.
    /// </summary>
    internal static bool WidthSetOf(FileGroup g)
        => !g.Legacy && g.Members.Count > 0
            && TextBoxAlignmentCodec.DecodeWidthSet(g.Members[0].WidthSetKey)
            && TextLaneSpec.Decode(g.Members[0].LanesJson) != null;

    /// <summary>
    /// Single-lane layout over the line rect, so legacy annotations (no /BravelyTextLanes)
    /// stay editable at their first-line position.
    /// </summary>
    public static TextLaneSpec LegacyLanes(RectD rect, PlacedTextStyle style, FontCatalog catalog)
    {
        TextFont font = new(catalog.MetricsFace(style.Face), style.Size);
        // The lane starts 2pt inside the rect on the left and ends 2pt inside on the right, but
        // never narrower than 24pt; for a rect from 100 to 110 the left is 102 and the right edge
        // is 126, not 108.
        double left = rect.MinX + 2;
        double rightEdge = Math.Max(left + 24, rect.MaxX - 2);
        // The first baseline sits BaselineFromTop below the rect's top edge, and the lane top is
        // then lifted by BaselineInset, so a 12pt line keeps its original vertical position.
        double firstTop = rect.MaxY - font.BaselineFromTop;
        return new TextLaneSpec(left, rightEdge, null, firstTop - font.BaselineInset);
    }
}
