/*
 * Collects shaped glyphs from queued form widgets and turns them into PDF appearances in two
 * phases. Queue and Use add each glyph's id and text to _fonts, which is keyed by font object
 * identity and shared across all calls. Queue also parks the widget in _pending. Flush then
 * subsets each collected font and embeds it as a Type0 font with a CIDFontType2 descendant, a /W
 * width array and a ToUnicode CMap. Only after that does it write a form XObject for each pending
 * widget and attach it as /AP /N. Cid and EmbeddedFont read Subset and Type0, which only Flush
 * assigns, so call them after Flush.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Builds the <c>/N</c> normal-appearance form XObject for form members, so any
/// viewer shows the words. Every font is embedded once as a Type0 font with a
/// ToUnicode CMap, subset to the glyphs actually used.
/// </summary>
internal sealed class AppearanceWriter
{
    private readonly PdfDocument _doc;
    /// <summary>
    /// Keyed by reference identity, so two distinct font objects with the same data get separate
    /// subsets and separate embedded fonts.
    /// </summary>
    private readonly Dictionary<OpenTypeFont, FontUse> _fonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Widgets waiting for Flush, which needs final subsets before it can emit CIDs; the list is
    /// cleared at the end of Flush.
    /// </summary>
    private readonly List<Pending> _pending = [];

    public AppearanceWriter(PdfDocument doc) => _doc = doc;

    /// <summary>
    /// Queues a widget's appearance and records the glyphs it uses;
    /// <see cref="Flush"/> emits every queued appearance once the font subsets
    /// are final. Run <see cref="Use"/> for a field's <c>/V</c> first, then all
    /// widgets, then Flush.
    /// </summary>
    public void Queue(PdfDictionary member, RectD rect, string words, TextFont font, Rgb24 ink)
    {
        // Each shaped glyph carries its own OpenTypeFont, so one string can add glyphs to several
        // entries of _fonts.
        var glyphs = font.Shape(words);
        foreach (var g in glyphs)
        {
            if (!_fonts.TryGetValue(g.Font, out var use))
                _fonts[g.Font] = use = new FontUse();
            // The first text recorded for a glyph id wins; later text for the same glyph is
            // ignored in the ToUnicode CMap.
            if (!use.Unicode.ContainsKey(g.GlyphId))
                use.Unicode[g.GlyphId] = g.Text;
        }
        // The raw glyph ids are stored here and mapped to subset CIDs later, in WriteAppearance.
        _pending.Add(new Pending(member, rect, font, ink, glyphs));
    }

    /// <summary>Registers glyphs that will only be referenced by a <c>/V</c> stream, before Flush.</summary>
    internal void Use(IEnumerable<ShapedGlyph> glyphs)
    {
        foreach (var g in glyphs)
        {
            if (!_fonts.TryGetValue(g.Font, out var use))
                _fonts[g.Font] = use = new FontUse();
            if (!use.Unicode.ContainsKey(g.GlyphId))
                use.Unicode[g.GlyphId] = g.Text;
        }
    }

    /// <summary>
    /// Dictionary indexing throws KeyNotFoundException for a font never passed through Queue or
    /// Use.
    /// </summary>
    internal PdfReference EmbeddedFont(OpenTypeFont font) => _fonts[font].Type0;

    /// <summary>
    /// Falls back to CID 0 when the font was never registered or the glyph is not in its subset.
    /// </summary>
    internal int Cid(OpenTypeFont font, int glyphId) =>
        _fonts.TryGetValue(font, out var use) && use.Subset.NewGlyphId.TryGetValue(glyphId, out var id)
            ? id
            : 0;

    public void Flush()
    {
        foreach (var (font, use) in _fonts)
        {
            // Unicode is a SortedDictionary, so the subsetter receives glyph ids in ascending
            // order.
            use.Subset = FontSubsetter.Create(font, use.Unicode.Keys);
            use.Type0 = EmbedType0(font, use);
        }
        // Appearances are written only after every font is embedded, because WriteAppearance reads
        // each font's Subset and Type0.
        foreach (var p in _pending)
            WriteAppearance(p);
        _pending.Clear();
    }

    private void WriteAppearance(Pending p)
    {
        var w = p.Rect.Width;
        var h = p.Rect.Height;
        var resources = new PdfDictionary(_doc);
        var fonts = new PdfDictionary(_doc);
        var resourceNames = new Dictionary<OpenTypeFont, string>(ReferenceEqualityComparer.Instance);
        var content = new StringBuilder();
        // The stream saves graphics state, sets the fill colour from Ink and begins a text object.
        content.Append("q ").Append(Rgb(p.Ink)).Append(" rg BT ");
        var size = N(p.Font.Size);
        // Baseline measured from the bottom of the box, e.g. height 20 and BaselineFromTop 14 give
        // y = 6, with text starting 2 units from the left edge.
        var y = h - p.Font.BaselineFromTop;
        content.Append("2 ").Append(N(y)).Append(" Td ");
        OpenTypeFont? current = null;
        var run = new StringBuilder();
        void FlushRun()
        {
            if (run.Length == 0) return;
            content.Append('<').Append(run).Append("> Tj ");
            run.Clear();
        }
        foreach (var g in p.Glyphs)
        {
            // A font change flushes the pending hex run first, so each Tj string is shown with the
            // font that was selected for it.
            if (!ReferenceEquals(g.Font, current))
            {
                FlushRun();
                current = g.Font;
                if (!resourceNames.TryGetValue(g.Font, out var name))
                {
                    // Resource names F1, F2, … are numbered per XObject in the order fonts first
                    // appear in this widget.
                    name = "F" + (resourceNames.Count + 1).ToString(CultureInfo.InvariantCulture);
                    resourceNames[g.Font] = name;
                    fonts.Elements["/" + name] = _fonts[g.Font].Type0;
                }
                content.Append('/').Append(name).Append(' ').Append(size).Append(" Tf ");
            }
            // A glyph missing from the subset is written as CID 0.
            var cid = _fonts[g.Font].Subset.NewGlyphId.TryGetValue(g.GlyphId, out var c) ? c : 0;
            // Identity-H uses two-byte codes, so each CID becomes four hex digits, e.g. 37 becomes
            // 0025.
            run.Append(cid.ToString("X4", CultureInfo.InvariantCulture));
        }
        FlushRun();
        content.Append("ET Q");
        // With no glyphs, no font is referenced and the stream collapses to an empty save/restore
        // pair, although an empty /Font dictionary is still attached.
        if (resourceNames.Count == 0) { content.Clear().Append("q Q"); }

        resources.Elements["/Font"] = fonts;
        var xobj = new PdfDictionary(_doc);
        xobj.Elements["/Type"] = new PdfName("/XObject");
        xobj.Elements["/Subtype"] = new PdfName("/Form");
        // The box starts at the origin, so the Td coordinates above are relative to the widget's
        // lower-left corner.
        xobj.Elements["/BBox"] = new PdfArray(_doc, [new PdfReal(0), new PdfReal(0), Real(w), Real(h)]);
        xobj.Elements["/Resources"] = resources;
        SetStream(xobj, Encoding.ASCII.GetBytes(content.ToString()));
        _doc.Internals.AddObject(xobj);
        var ap = new PdfDictionary(_doc);
        ap.Elements["/N"] = xobj.Reference;
        // Any existing /AP on the member is replaced.
        p.Member.Elements["/AP"] = ap;
    }

    private PdfReference EmbedType0(OpenTypeFont font, FontUse use)
    {
        var subset = use.Subset;
        // Font units become thousandths of text space, e.g. UnitsPerEm 2048 and an advance of 1024
        // give a width of 500.
        double scale = 1000.0 / font.UnitsPerEm; // PDF text space unit normalization
        // ASCII-only name for interop with strict consumers; the uniquifier is
        // derived from the font identity and the kept glyph set, not a random.
        var tag = SubsetTag(font, subset);
        // The PostScript name is used when it is non-empty, otherwise the family name.
        var baseName = tag + "+" + Sanitize(font.PostScriptName.Length > 0 ? font.PostScriptName : font.FamilyName);

        var fontFile = new PdfDictionary(_doc);
        // /Length1 records the uncompressed font length; SetStream then stores the
        // Flate-compressed bytes.
        fontFile.Elements["/Length1"] = new PdfInteger(subset.Data.Length);
        SetStream(fontFile, subset.Data);
        _doc.Internals.AddObject(fontFile);

        var descriptor = new PdfDictionary(_doc);
        descriptor.Elements["/Type"] = new PdfName("/FontDescriptor");
        descriptor.Elements["/FontName"] = new PdfName("/" + baseName);
        // Flag value 4 is Symbolic, 1 is FixedPitch and 64 is Italic, so a fixed-pitch italic font
        // gets 69.
        var flags = 1 << 2; // Symbolic
        if (font.IsFixedPitch) flags |= 1 << 0;
        if (font.ItalicAngle != 0) flags |= 1 << 6;
        descriptor.Elements["/Flags"] = new PdfInteger(flags);
        descriptor.Elements["/FontBBox"] = new PdfArray(_doc, [
            Real(font.XMin * scale), Real(font.YMin * scale), Real(font.XMax * scale), Real(font.YMax * scale),
        ]);
        descriptor.Elements["/ItalicAngle"] = Real(font.ItalicAngle);
        descriptor.Elements["/Ascent"] = Real(font.Ascender * scale);
        descriptor.Elements["/Descent"] = Real(font.Descender * scale);
        descriptor.Elements["/CapHeight"] = Real(font.CapHeight * scale);
        // StemV is estimated from the weight class alone: 140 for 600 and above, otherwise 80.
        descriptor.Elements["/StemV"] = new PdfInteger(font.WeightClass >= 600 ? 140 : 80);
        descriptor.Elements["/FontFile2"] = fontFile.Reference;
        _doc.Internals.AddObject(descriptor);

        // One /W run starting at CID 0 covering the whole subset, so there's no
        // two-pass layout decision to make.
        var widths = new PdfArray(_doc);
        var run = new PdfArray(_doc);
        // Entry i of the run is the advance of the i-th kept glyph in OldGlyphIds order, starting
        // at CID 0.
        foreach (var gid in subset.OldGlyphIds)
            run.Elements.Add(Real(font.Advance(gid) * scale));
        widths.Elements.Add(new PdfInteger(0));
        widths.Elements.Add(run);

        var cidInfo = new PdfDictionary(_doc);
        cidInfo.Elements["/Registry"] = new PdfString("Adobe");
        cidInfo.Elements["/Ordering"] = new PdfString("Identity");
        cidInfo.Elements["/Supplement"] = new PdfInteger(0);

        var cidFont = new PdfDictionary(_doc);
        cidFont.Elements["/Type"] = new PdfName("/Font");
        cidFont.Elements["/Subtype"] = new PdfName("/CIDFontType2");
        cidFont.Elements["/BaseFont"] = new PdfName("/" + baseName);
        cidFont.Elements["/CIDSystemInfo"] = cidInfo;
        cidFont.Elements["/FontDescriptor"] = descriptor.Reference;
        cidFont.Elements["/W"] = widths;
        // With an Identity map, the CID in the content stream is used directly as the glyph index
        // in the embedded subset.
        cidFont.Elements["/CIDToGIDMap"] = new PdfName("/Identity");
        _doc.Internals.AddObject(cidFont);

        var toUnicode = new PdfDictionary(_doc);
        SetStream(toUnicode, Encoding.ASCII.GetBytes(ToUnicodeCMap(use, subset)));
        _doc.Internals.AddObject(toUnicode);

        var type0 = new PdfDictionary(_doc);
        type0.Elements["/Type"] = new PdfName("/Font");
        type0.Elements["/Subtype"] = new PdfName("/Type0");
        type0.Elements["/BaseFont"] = new PdfName("/" + baseName);
        type0.Elements["/Encoding"] = new PdfName("/Identity-H");
        type0.Elements["/DescendantFonts"] = new PdfArray(_doc, [cidFont.Reference]);
        type0.Elements["/ToUnicode"] = toUnicode.Reference;
        _doc.Internals.AddObject(type0);
        return type0.Reference;
    }

    private static string ToUnicodeCMap(FontUse use, FontSubsetter.Subset subset)
    {
        // subset.NewGlyphId is original -> new, so iterate the original glyph
        // ids and look up the new id, skipping .notdef.
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Original glyph 0 and glyphs absent from the subset are dropped, and the rest are sorted
        // by their new CID.
        var pairs = use.Unicode
            .Where(kv => subset.NewGlyphId.ContainsKey(kv.Key) && kv.Key != 0)
            .Select(kv => (cid: subset.NewGlyphId[kv.Key], text: kv.Value))
            .OrderBy(e => e.cid)
            .ToList();
        // Writes at most 100 mappings per beginbfchar block, the limit that CMap syntax allows.
        for (int i = 0; i < pairs.Count; i += 100)
        {
            var chunk = pairs.Skip(i).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (var (cid, text) in chunk)
            {
                sb.Append('<').Append(cid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                // The text is written as UTF-16BE hex, e.g. "A" becomes 0041; a ligature or a
                // character outside the BMP produces more than four digits.
                foreach (var b in Encoding.BigEndianUnicode.GetBytes(text))
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    private static string SubsetTag(OpenTypeFont font, FontSubsetter.Subset subset)
    {
        // The tag is deterministic: the same PostScript name and kept glyph set always give the
        // same six letters.
        var hash = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(font.PostScriptName + ":" + string.Join(",", subset.OldGlyphIds)));
        var chars = new char[6];
        // Each of the first six hash bytes, taken modulo 26, picks a letter from A to Z.
        for (var i = 0; i < chars.Length; i++) chars[i] = (char)('A' + (hash[i] % 26));
        return new string(chars);
    }

    private static string Sanitize(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name)
            if (c is > ' ' and < (char)127 && "()<>[]{}/%#".IndexOf(c) < 0) sb.Append(c);
        return sb.Length > 0 ? sb.ToString() : "Font";
    }

    internal static void SetStream(PdfDictionary dict, byte[] data)
    {
        using var ms = new MemoryStream();
        // The inner using disposes the zlib stream before ToArray, so all compressed bytes are
        // flushed; leaveOpen keeps the memory stream readable afterwards.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        dict.CreateStream(ms.ToArray());
        dict.Elements["/Filter"] = new PdfName("/FlateDecode");
    }

    /// <summary>
    /// Channels are scaled to 0–1, e.g. 255 becomes 1 and 128 becomes 0.502.
    /// </summary>
    private static string Rgb(Rgb24 c) => $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)}";

    internal static string N(double v)
    {
        // Rounds to four decimals with trailing zeros removed, e.g. 0.123456 becomes 0.1235 and
        // 3.0 becomes 3.
        var r = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        if (r == 0) r = 0; // collapse -0
        return r.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same four-decimal rounding as N but keeps the number as a PDF real.
    /// </summary>
    internal static PdfReal Real(double v) => new(Math.Round(v, 4, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Per-font state: glyph id to text from Queue and Use, plus the subset and embedded font
    /// reference that Flush fills in.
    /// </summary>
    private sealed class FontUse
    {
        public readonly SortedDictionary<int, string> Unicode = new();
        public FontSubsetter.Subset Subset = null!;
        public PdfReference Type0 = null!;
    }

    private sealed record Pending(PdfDictionary Member, RectD Rect, TextFont Font, Rgb24 Ink, IReadOnlyList<ShapedGlyph> Glyphs);
}
