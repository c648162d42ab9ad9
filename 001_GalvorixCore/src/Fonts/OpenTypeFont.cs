/*
 * Parses an in-memory TrueType/OpenType file, or one face of a .ttc collection, into font metrics,
 * a code-point-to-glyph map, its names and glyph outline offsets. All parsing happens in the
 * private constructor. It first fills the table directory, which every later reader uses to find
 * tables by tag, then reads head, hhea, maxp and hmtx, then the optional OS/2 and post tables,
 * then cmap, name and loca. The cmap and loca readers depend on NumGlyphs, so maxp must be read
 * before them. Load and PostScriptNames choose which face offset to hand to the constructor.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galvorix.Core.Fonts;

/// <summary>
/// A font-file reader for OpenType/TrueType fonts — the faces whose size and width differences
/// make reflow accurate:
///
///   · parses the OpenType header (or the first face of a .ttc collection),
///   · reads metrics and names: unitsPerEm, ascender/descender, per-glyph advances, italic
///     angle, fsType embedding permissions, weight, and the PostScript name and family name,
///   · maps characters to glyph ids through the font's best cmap (3,10 → 0,xx format 12 →
///     3,1 → 0,xx format 4 → 3,0),
///   · exposes the glyf/loca outlines (when present) so the embedder can subset the font.
/// </summary>
public sealed class OpenTypeFont
{
    /// <summary>
    /// The whole file. Offsets kept in _tables are used directly as indexes into this array, so
    /// they are absolute even for a face inside a collection.
    /// </summary>
    private readonly byte[] _data;
    private readonly int _fontOffset;
    /// <summary>
    /// Maps a tag to the table's offset and length. Only records whose range lies inside the file
    /// are kept, and if a tag is repeated the later record wins.
    /// </summary>
    private readonly Dictionary<string, (int Offset, int Length)> _tables =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One advance per glyph, indexed by glyph id.
    /// </summary>
    private readonly ushort[] _advances;
    /// <summary>
    /// Holds only nonzero glyph ids below NumGlyphs, so any unmapped code point falls back to glyph
    /// 0 in GlyphId.
    /// </summary>
    private readonly Dictionary<int, ushort> _cmap;
    /// <summary>
    /// Null unless both glyf and loca tables exist.
    /// </summary>
    private readonly int[]? _loca;                  // glyph offsets into glyf (num glyphs + 1)

    /// <summary>The raw font file (or, for a collection, the whole .ttc) — what gets embedded.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    public string PostScriptName { get; }
    public string FamilyName { get; }
    public int UnitsPerEm { get; }
    public int Ascender { get; }           // font units
    public int Descender { get; }
    public int LineGap { get; }
    public int XMin { get; }
    public int YMin { get; }
    public int XMax { get; }
    public int YMax { get; }
    public int NumGlyphs { get; }
    public int FsType { get; }
    public int WeightClass { get; }
    public int CapHeight { get; }
    public double ItalicAngle { get; }
    public bool IsFixedPitch { get; }
    public bool HasTrueTypeOutlines { get; }

    /// <summary>
    /// OS/2 usage permissions allow embedding: the restricted-license bit (0x02 in the low
    /// nibble) and the bitmap-embedding-only bit (0x200) both forbid it.
    /// </summary>
    public bool EmbeddingAllowed => (FsType & 0x0F) != 0x02 && (FsType & 0x0200) == 0;

    private OpenTypeFont(byte[] data, int fontOffset)
    {
        _data = data;
        _fontOffset = fontOffset;

        // The sfnt version must be 0x00010000, 'true' or 'OTTO'. Anything else, including a wrong
        // collection offset, throws here.
        uint version = U32(fontOffset);
        if (version is not (0x00010000 or 0x74727565 /*true*/ or 0x4F54544F /*OTTO*/))
            throw new InvalidDataException("Not a TrueType or OpenType font.");

        // The table count sits at offset 4 and the 16-byte table records start at 12, each holding
        // a tag, a checksum, an offset and a length.
        int tables = U16(fontOffset + 4);
        for (int i = 0; i < tables; i++)
        {
            int rec = fontOffset + 12 + i * 16;
            string tag = Encoding.ASCII.GetString(_data, rec, 4);
            int offset = (int)U32(rec + 8);
            int length = (int)U32(rec + 12);
            // A record that points outside the file is dropped, so a required table that fails
            // this check later makes Table throw.
            if (offset >= 0 && length >= 0 && offset + length <= _data.Length)
                _tables[tag] = (offset, length);
        }

        // head
        int head = Table("head");
        UnitsPerEm = U16(head + 18);
        XMin = I16(head + 36); YMin = I16(head + 38);
        XMax = I16(head + 40); YMax = I16(head + 42);
        // The indexToLocFormat field: 0 means short loca entries and any other value is treated as
        // long.
        int locaFormat = I16(head + 50);

        // hhea
        int hhea = Table("hhea");
        Ascender = I16(hhea + 4);
        Descender = I16(hhea + 6);
        LineGap = I16(hhea + 8);
        // numberOfHMetrics, the count of full advance/lsb pairs at the start of hmtx.
        int hmetrics = U16(hhea + 34);

        // maxp
        NumGlyphs = U16(Table("maxp") + 4);

        // hmtx
        _advances = new ushort[NumGlyphs];
        int hmtx = Table("hmtx");
        ushort last = 0;
        for (int g = 0; g < NumGlyphs; g++)
        {
            // Each long metric is 4 bytes with the advance first. With hmetrics = 3 and NumGlyphs
            // = 5, glyphs 3 and 4 reuse glyph 2's advance.
            if (g < hmetrics) last = (ushort)U16(hmtx + g * 4);
            _advances[g] = last;                 // monospaced tail repeats the last advance
        }

        // OS/2
        if (_tables.TryGetValue("OS/2", out var os2))
        {
            WeightClass = U16(os2.Offset + 4);
            FsType = U16(os2.Offset + 8);
            // sCapHeight exists only from OS/2 version 2, at offset 88, and needs at least 90
            // bytes of table.
            if (U16(os2.Offset) >= 2 && os2.Length >= 90)
                CapHeight = I16(os2.Offset + 88);
        }
        // Also used when OS/2 is missing or stores zero.
        if (CapHeight == 0) CapHeight = Ascender;

        // post
        if (_tables.TryGetValue("post", out var post))
        {
            // For example, 0xFFF40000 gives -786432 / 65536 = -12.0 degrees.
            ItalicAngle = I32(post.Offset + 4) / 65536.0;   // 16.16 fixed
            IsFixedPitch = U32(post.Offset + 12) != 0;
        }

        // Must run after NumGlyphs is set, because the map discards glyph ids that are not below
        // it.
        _cmap = ReadCmap();
        (PostScriptName, FamilyName) = ReadNames();

        HasTrueTypeOutlines = _tables.ContainsKey("glyf") && _tables.ContainsKey("loca");
        if (HasTrueTypeOutlines)
        {
            // Has NumGlyphs + 1 entries, so glyph g spans _loca[g] up to _loca[g + 1].
            _loca = new int[NumGlyphs + 1];
            int loca = Table("loca");
            // In the short format a stored value of 0x0010 means byte offset 32 into glyf.
            for (int i = 0; i <= NumGlyphs; i++)
                _loca[i] = locaFormat == 0
                    ? U16(loca + 2 * i) * 2     // short format: stored as offset/2
                    : (int)U32(loca + 4 * i);
        }
    }

    /// <summary>
    /// Loads a font file: a TrueType/OpenType file, or — for a .ttc collection — the first
    /// face whose PostScript name matches <paramref name="postScriptName"/>, or face 0.
    /// </summary>
    public static OpenTypeFont Load(byte[] data, string? postScriptName = null)
    {
        // A collection header is 'ttcf', a version, then numFonts at offset 8, followed by 32-bit
        // face offsets from offset 12.
        if (data.Length >= 12 &&
            BinaryPrimitives.ReadUInt32BigEndian(data) == 0x74746366 /*ttcf*/)
        {
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8));
            OpenTypeFont? first = null;
            for (int i = 0; i < count; i++)
            {
                int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12 + 4 * i));
                OpenTypeFont? face;
                // A face that fails to parse is skipped rather than failing the whole collection.
                try { face = new OpenTypeFont(data, offset); }
                catch { continue; }
                // The first face that parses is kept as the fallback. With no name requested, it
                // is returned at once.
                first ??= face;
                if (postScriptName is null || face.PostScriptName == postScriptName)
                    return face;
            }
            // Throws when no face in the collection parses, including when numFonts is 0.
            return first ?? throw new InvalidDataException("Empty font collection.");
        }
        return new OpenTypeFont(data, 0);
    }

    /// <summary>
    /// The PostScript names of every face in the file (one for a plain font, many for a
    /// collection).
    /// </summary>
    public static IReadOnlyList<string> PostScriptNames(byte[] data)
    {
        // Every exception is swallowed, so a bad file yields an empty or partial list instead of
        // throwing.
        var names = new List<string>();
        try
        {
            if (data.Length >= 12 &&
                BinaryPrimitives.ReadUInt32BigEndian(data) == 0x74746366)
            {
                int count = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8));
                for (int i = 0; i < count; i++)
                {
                    int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12 + 4 * i));
                    try { names.Add(new OpenTypeFont(data, offset).PostScriptName); }
                    catch { }
                }
            }
            else names.Add(new OpenTypeFont(data, 0).PostScriptName);
        }
        catch { }
        return names;
    }

    /// <summary>Glyph id for a character (0 for .notdef / unmapped).</summary>
    public int GlyphId(int codePoint) =>
        _cmap.TryGetValue(codePoint, out ushort gid) ? gid : 0;

    /// <summary>
    /// Glyph 0 is .notdef, which GlyphId also returns for unmapped characters.
    /// </summary>
    public bool HasGlyph(int codePoint) => GlyphId(codePoint) != 0;

    /// <summary>Advance width of a glyph, in font units.</summary>
    public int Advance(int glyphId) =>
        glyphId >= 0 && glyphId < _advances.Length ? _advances[glyphId] : 0;

    /// <summary>The raw glyf bytes for a glyph (empty for an empty glyph).</summary>
    internal ReadOnlySpan<byte> GlyphData(int glyphId)
    {
        // Returns empty when the font has no TrueType outlines or the glyph id is out of range.
        if (_loca is null || glyphId < 0 || glyphId >= NumGlyphs)
            return ReadOnlySpan<byte>.Empty;
        int start = _loca[glyphId], end = _loca[glyphId + 1];
        // Equal consecutive loca offsets mark a glyph with no outline, such as a space.
        if (end <= start) return ReadOnlySpan<byte>.Empty;
        // Loca offsets are relative to the glyf table, so they are checked against its length
        // before being added to its offset.
        if (!_tables.TryGetValue("glyf", out var glyf) || start < 0 || end > glyf.Length)
            return ReadOnlySpan<byte>.Empty;
        return _data.AsSpan(glyf.Offset + start, end - start);
    }

    /// <summary>Raw bytes of a table (empty if absent).</summary>
    internal ReadOnlySpan<byte> TableData(string tag) =>
        _tables.TryGetValue(tag, out var t) ? _data.AsSpan(t.Offset, t.Length) : ReadOnlySpan<byte>.Empty;

    internal bool HasTable(string tag) => _tables.ContainsKey(tag);

    /// <summary>
    /// Used only for tables the constructor requires, so a missing one stops parsing.
    /// </summary>
    private int Table(string tag)
    {
        if (!_tables.TryGetValue(tag, out var t))
            throw new InvalidDataException($"The font has no '{tag}' table.");
        return t.Offset;
    }

    // ----- cmap ---------------------------------------------------------

    private Dictionary<int, ushort> ReadCmap()
    {
        var map = new Dictionary<int, ushort>();
        if (!_tables.TryGetValue("cmap", out var cmap)) return map;

        int baseOffset = cmap.Offset;
        int count = U16(baseOffset + 2);
        int chosen = -1;
        int chosenRank = -1;

        // Rank: 3,10 (format 12) > 0,xx (format 12) > 3,1 (format 4) > 0,xx (format 4) > 3,0.
        // Prefer the richest unicode map.
        for (int i = 0; i < count; i++)
        {
            // Each 8-byte encoding record holds a platform, an encoding and a subtable offset
            // measured from the start of cmap.
            int rec = baseOffset + 4 + i * 8;
            int platform = U16(rec), encoding = U16(rec + 2);
            int sub = baseOffset + (int)U32(rec + 4);
            if (sub + 2 > _data.Length) continue;
            int format = U16(sub);
            // With both a (3,1) format 4 subtable and a (3,10) format 12 subtable present, rank 6
            // wins. Because the comparison is strict, the first subtable found at a given rank is
            // kept.
            int rank = (platform, encoding, format) switch
            {
                (3, 10, 12) => 6,
                (3, 1, 4) => 4,
                (0, _, 12) => 5,
                (0, _, 4) => 3,
                (3, 0, 4) => 2,
                _ => -1
            };
            if (rank > chosenRank) { chosenRank = rank; chosen = sub; }
        }
        if (chosen < 0) return map;

        int fmt = U16(chosen);
        if (fmt == 4)
        {
            // After a 14-byte header come endCode[], a 2-byte pad, startCode[], idDelta[] and
            // idRangeOffset[], each segCountX2 bytes long.
            int segCountX2 = U16(chosen + 6);
            int end = chosen + 14;
            int start = end + segCountX2 + 2;
            int delta = start + segCountX2;
            int range = delta + segCountX2;
            int nextCode = 0;                    // segments are sorted and do not overlap
            for (int s = 0; s < segCountX2 / 2; s++)
            {
                int e = U16(end + 2 * s), st = U16(start + 2 * s);
                int d = I16(delta + 2 * s);
                int r = range + 2 * s;
                int rangeOffset = U16(r);
                // nextCode skips codes an earlier segment already covered, so overlapping segments
                // never remap a code.
                int from = Math.Max(st, nextCode);
                nextCode = Math.Max(nextCode, e + 1);
                // Stops before 0xFFFF, the code covered by the final terminating segment.
                for (int c = from; c <= e && c != 0xFFFF; c++)
                {
                    int gid;
                    // Arithmetic is modulo 65536, so c = 0x41 with d = -29 gives glyph 36.
                    if (rangeOffset == 0) gid = (c + d) & 0xFFFF;
                    else
                    {
                        // idRangeOffset counts from its own position in the array. The glyph is
                        // read at that address plus the offset plus 2 × (c − startCode).
                        int p = r + rangeOffset + 2 * (c - st);
                        if (p + 2 > _data.Length) continue;
                        gid = U16(p);
                        if (gid != 0) gid = (gid + d) & 0xFFFF;
                    }
                    if (gid != 0 && gid < NumGlyphs) map[c] = (ushort)gid;
                }
            }
        }
        else if (fmt == 12)
        {
            // The format 12 header is 16 bytes with numGroups at offset 12, followed by 12-byte
            // groups of startCode, endCode and startGlyphID.
            long groups = U32(chosen + 12);
            // Caps the group count at the groups that actually fit in the file.
            long available = Math.Max(0L, ((long)_data.Length - (chosen + 16)) / 12);
            if (groups > available) groups = available;
            long nextCode = 0;                   // groups are sorted and do not overlap
            for (long i = 0; i < groups; i++)
            {
                int grp = (int)(chosen + 16 + i * 12);
                long start = U32(grp), end = U32(grp + 4);
                long gid0 = U32(grp + 8);
                if (start > end || start > 0x10FFFF || gid0 >= NumGlyphs) continue;
                // Caps the range at 0x10FFFF and at the last valid glyph. With start 0x20, end
                // 0x7E, gid0 3 and 50 glyphs, last = min(0x7E, 0x20 + 46) = 0x4E.
                long last = Math.Min(Math.Min(end, 0x10FFFF), start + (NumGlyphs - 1 - gid0));
                long from = Math.Max(start, nextCode);
                nextCode = Math.Max(nextCode, last + 1);
                for (long c = from; c <= last; c++)
                {
                    int gid = (int)(gid0 + (c - start));
                    if (gid != 0 && gid < NumGlyphs) map[(int)c] = (ushort)gid;
                }
            }
        }
        return map;
    }

    // ----- names --------------------------------------------------------

    private (string PostScriptName, string FamilyName) ReadNames()
    {
        string postScript = "", family = "";
        if (!_tables.TryGetValue("name", out var nameTable)) return (postScript, family);

        int baseOffset = nameTable.Offset;
        int count = U16(baseOffset + 2);
        // The string storage offset is at +4 of the name table, and the 12-byte name records start
        // at +6.
        int storage = baseOffset + U16(baseOffset + 4);

        string? winPs = null, macPs = null, winFam = null, macFam = null;
        for (int i = 0; i < count; i++)
        {
            int rec = baseOffset + 6 + i * 12;
            int platform = U16(rec), encoding = U16(rec + 2), language = U16(rec + 4);
            int nameId = U16(rec + 6), length = U16(rec + 8), offset = U16(rec + 10);
            if (storage + offset + length > _data.Length) continue;
            // Only name ID 1 (family) and name ID 6 (PostScript name) are read.
            if (nameId is not (6 or 1)) continue;

            string? text = null;
            // Accepts Windows encodings 1 or 0 with language 0x0409 or 0. Other Windows records
            // produce no text and are skipped.
            if (platform == 3 && encoding is 1 or 0 && language is 0x0409 or 0)
            {
                text = Encoding.BigEndianUnicode.GetString(_data, storage + offset, length);
            }
            else if (platform == 1 && encoding == 0)
                text = Encoding.Latin1.GetString(_data, storage + offset, length);
            else if (platform == 0)
                text = Encoding.BigEndianUnicode.GetString(_data, storage + offset, length);

            if (text is null) continue;
            if (nameId == 6)
            {
                // Only the first string found per slot is kept. Unicode-platform (0) strings fill
                // the same slot as Mac strings.
                if (platform == 3) { winPs ??= text; }
                else macPs ??= text;
            }
            else
            {
                if (platform == 3) winFam ??= text;
                else macFam ??= text;
            }
        }
        // A Windows name is preferred over the Mac/Unicode one, and the result is empty when
        // neither exists.
        postScript = (winPs ?? macPs ?? "").Trim();
        family = (winFam ?? macFam ?? "").Trim();
        return (postScript, family);
    }

    // ----- raw readers --------------------------------------------------

    private int U16(int pos) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(pos));
    private int I16(int pos) => BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(pos));
    private uint U32(int pos) => BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(pos));
    private int I32(int pos) => BinaryPrimitives.ReadInt32BigEndian(_data.AsSpan(pos));
}
