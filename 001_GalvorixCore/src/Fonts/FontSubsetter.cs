/*
 * Builds a TrueType font holding only the requested glyphs plus glyph 0, renumbered densely in
 * ascending order of their old ids. Create collects the glyph set by following composite
 * components, then copies each outline into a new glyf table, rewriting component ids through the
 * same old-to-new map it returns. It rebuilds loca, hmtx, head, hhea, maxp and a trimmed post, and
 * copies the hinting and naming tables. Assemble lays the tables out behind an sfnt directory and
 * patches head's checksum adjustment last, which needs Create to have zeroed that field first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galvorix.Core.Fonts;

/// <summary>
/// Builds a standalone TrueType file from an embedded font's outlines, keeping
/// only the glyphs a page used (by their new ids), each with its own advance and
/// bearing.
/// </summary>
/// <remarks>
/// Composite glyphs are followed through their components so that accents keep
/// their bases.
/// </remarks>
public static class FontSubsetter
{
    /// <summary>
    /// OldGlyphIds lists old ids by new id, so OldGlyphIds[NewGlyphId[g]] equals g for every kept
    /// glyph.
    /// </summary>
    public sealed record Subset(
        byte[] Data,
        IReadOnlyDictionary<int, int> NewGlyphId,
        IReadOnlyList<int> OldGlyphIds);

    public static Subset Create(OpenTypeFont font, IEnumerable<int> glyphIds)
    {
        if (!font.HasTrueTypeOutlines)
            throw new NotSupportedException("Only TrueType outlines can be subset.");

        // Glyph 0 is always kept and, being the smallest, always becomes new id 0; requested ids
        // of 0 or outside the font are dropped.
        var wanted = new SortedSet<int> { 0 };
        var work = new Queue<int>(glyphIds.Where(g => g > 0 && g < font.NumGlyphs));
        while (work.Count > 0)
        {
            var glyph = work.Dequeue();
            // A glyph reached twice, by request and as a component, is expanded only once; queued
            // components are scanned in turn, so nested composites are followed to any depth.
            if (!wanted.Add(glyph)) continue;
            foreach (var referenced in Components(font.GlyphData(glyph)))
                if (referenced > 0 && referenced < font.NumGlyphs && !wanted.Contains(referenced))
                    work.Enqueue(referenced);
        }

        var kept = wanted.ToList();
        var renumber = new Dictionary<int, int>();
        // The set is sorted, so new ids follow old order: keeping 0, 5 and 9 gives 0→0, 5→1, 9→2.
        for (var i = 0; i < kept.Count; i++) renumber[kept[i]] = i;

        using var glyf = new MemoryStream();
        var offsets = new List<uint>();
        foreach (var glyph in kept)
        {
            offsets.Add((uint)glyf.Length);
            var outline = font.GlyphData(glyph).ToArray();
            // A negative numberOfContours marks a composite; its component ids are rewritten in
            // this copy, not in the font's data.
            if (outline.Length >= 10 && BinaryPrimitives.ReadInt16BigEndian(outline) < 0)
                Renumber(outline, renumber);
            glyf.Write(outline);
            while (glyf.Length % 4 != 0) glyf.WriteByte(0);
        }
        // The final offset marks the end of the last glyph, so loca holds kept.Count + 1 entries
        // and each glyph's length is the gap between neighbours.
        offsets.Add((uint)glyf.Length);

        var loca = new byte[offsets.Count * 4];
        for (var i = 0; i < offsets.Count; i++)
            BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * i), offsets[i]);

        var metrics = font.TableData("hmtx");
        var metricsHeader = font.TableData("hhea");
        // numberOfHMetrics: glyphs below it have their own advance and bearing pair, later ones
        // store only a bearing after the pairs.
        var longMetrics = BinaryPrimitives.ReadUInt16BigEndian(metricsHeader[34..]);
        var horizontalMetrics = new byte[kept.Count * 4];
        for (var i = 0; i < kept.Count; i++)
        {
            var glyph = kept[i];
            var advance = font.Advance(glyph);
            // With longMetrics 3, glyph 5's bearing sits at byte 4*3 + 2*2 = 16; if that lies past
            // the table end the bearing becomes 0.
            var bearing = glyph < longMetrics
                ? BinaryPrimitives.ReadInt16BigEndian(metrics[(4 * glyph + 2)..])
                : 4 * longMetrics + 2 * (glyph - longMetrics) + 2 <= metrics.Length
                    ? BinaryPrimitives.ReadInt16BigEndian(metrics[(4 * longMetrics + 2 * (glyph - longMetrics))..])
                    : (short)0;
            // Every kept glyph gets a full pair, which is why hhea's count is set to kept.Count
            // below.
            BinaryPrimitives.WriteUInt16BigEndian(horizontalMetrics.AsSpan(4 * i), (ushort)advance);
            BinaryPrimitives.WriteInt16BigEndian(horizontalMetrics.AsSpan(4 * i + 2), bearing);
        }

        // loca is written with long offsets, so head has to say so; its checksum
        // adjustment is cleared here and filled in once the file is assembled.
        var head = font.TableData("head").ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);

        var hhea = metricsHeader.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)kept.Count);

        var maxp = font.TableData("maxp").ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)kept.Count);

        // Ordinal order compares by character code, so uppercase tags such as OS/2 come before
        // lowercase ones; Assemble writes the directory in this order.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["head"] = head,
            ["hhea"] = hhea,
            ["maxp"] = maxp,
            ["hmtx"] = horizontalMetrics,
            ["loca"] = loca,
            ["glyf"] = glyf.ToArray(),
        };

        foreach (var tag in new[] { "cvt ", "fpgm", "prep", "OS/2", "name" })
            if (font.HasTable(tag)) tables[tag] = font.TableData(tag).ToArray();

        if (font.HasTable("post"))
        {
            var post = font.TableData("post");
            if (post.Length >= 32)
            {
                // A version 3.0 post has no glyph names, so only the 32-byte header is kept and no
                // names refer to old ids.
                var minimal = post[..32].ToArray();
                BinaryPrimitives.WriteUInt32BigEndian(minimal, 0x0003_0000);
                tables["post"] = minimal;
            }
        }

        return new Subset(Assemble(tables), renumber, kept);
    }

    private static IEnumerable<int> Components(ReadOnlySpan<byte> glyph)
    {
        var ids = new List<int>();
        // Simple glyphs and data shorter than the 10-byte glyph header yield no components.
        if (glyph.Length < 10 || BinaryPrimitives.ReadInt16BigEndian(glyph) >= 0) return ids;
        var at = 10;
        while (at + 4 <= glyph.Length)
        {
            var flags = BinaryPrimitives.ReadUInt16BigEndian(glyph[at..]);
            ids.Add(BinaryPrimitives.ReadUInt16BigEndian(glyph[(at + 2)..]));
            // Each record is flags and a glyph index, then arguments and a transform sized by
            // ComponentTail; flag 0x0020 says another record follows.
            at += 4 + ComponentTail(flags);
            if ((flags & 0x0020) == 0) break;
        }
        return ids;
    }

    private static void Renumber(byte[] glyph, IReadOnlyDictionary<int, int> map)
    {
        var at = 10;
        while (at + 4 <= glyph.Length)
        {
            var flags = BinaryPrimitives.ReadUInt16BigEndian(glyph.AsSpan(at));
            var old = BinaryPrimitives.ReadUInt16BigEndian(glyph.AsSpan(at + 2));
            // Ids missing from the map become 0; Create keeps every in-range component, so only
            // out-of-range ids fall back.
            BinaryPrimitives.WriteUInt16BigEndian(glyph.AsSpan(at + 2), (ushort)(map.TryGetValue(old, out var now) ? now : 0));
            at += 4 + ComponentTail(flags);
            if ((flags & 0x0020) == 0) break;
        }
    }

    private static int ComponentTail(int flags)
    {
        // Arguments are two words or two bytes, followed by a single scale, an x and y scale, or a
        // 2x2 matrix, each value 2 bytes.
        var size = (flags & 0x0001) != 0 ? 4 : 2;
        if ((flags & 0x0008) != 0) size += 2;
        else if ((flags & 0x0040) != 0) size += 4;
        else if ((flags & 0x0080) != 0) size += 8;
        return size;
    }

    private static byte[] Assemble(SortedDictionary<string, byte[]> tables)
    {
        var count = tables.Count;
        // With 12 tables: pow2 is 3, searchRange 128 and rangeShift 192 - 128 = 64.
        var pow2 = (int)Math.Floor(Math.Log2(count));
        var searchRange = (1 << pow2) * 16;
        var header = new byte[12 + 16 * count];
        BinaryPrimitives.WriteUInt32BigEndian(header, 0x0001_0000);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)pow2);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)(count * 16 - searchRange));

        using var body = new MemoryStream();
        var at = 12 + 16 * count;
        var index = 0;
        var headOffset = 0;
        foreach (var (tag, data) in tables)
        {
            var slot = 12 + 16 * index++;
            for (var i = 0; i < 4; i++) header[slot + i] = (byte)tag[i];
            // head is summed while its adjustment field is still zero, as Create left it.
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(slot + 4), Checksum(data));
            // Offsets count from the file start, past the 12-byte header and 16-byte entries;
            // padding keeps each table 4-byte aligned.
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(slot + 8), (uint)(at + body.Length));
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(slot + 12), (uint)data.Length);
            if (tag == "head") headOffset = at + (int)body.Length;
            body.Write(data);
            while (body.Length % 4 != 0) body.WriteByte(0);
        }

        using var result = new MemoryStream();
        result.Write(header);
        body.Position = 0;
        body.CopyTo(result);
        var file = result.ToArray();
        // The adjustment makes the whole file sum to the constant; the directory keeps head's
        // checksum taken with the field at zero.
        var whole = unchecked(0xB1B0AFBAu - Checksum(file));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(headOffset + 8), whole);
        return file;
    }

    private static uint Checksum(byte[] data)
    {
        var sum = 0u;
        // A 5-byte input adds its first big-endian word plus the fifth byte as the high byte of a
        // zero-padded word.
        var whole = data.Length / 4 * 4;
        for (var i = 0; i < whole; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
        if (whole < data.Length)
        {
            Span<byte> rest = stackalloc byte[4];
            data.AsSpan(whole).CopyTo(rest);
            sum += BinaryPrimitives.ReadUInt32BigEndian(rest);
        }
        return sum;
    }
}
