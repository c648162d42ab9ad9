using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace Galvorix.Core.Fonts;

/// <summary>
/// Installed fonts, read from directories by PostScript name.
/// </summary>
/// <remarks>
/// The caller chooses the directories; this does not decide which. A missing
/// face is a normal result.
/// </remarks>
public sealed class FontDirectorySource : IFontSource
{
    private readonly IReadOnlyList<string> _directories;
    private readonly IReadOnlyDictionary<string, string> _preferredFiles;
    private readonly Func<IReadOnlyList<OpenTypeFont>> _fallbacks;
    private readonly Lazy<Dictionary<string, (string File, int Index)>> _index;
    private IReadOnlyList<OpenTypeFont> _fallbackList;

    // Faces already looked up, by PostScript name; misses are cached too.
    private readonly ConcurrentDictionary<string, OpenTypeFont> _loaded =
        new(StringComparer.Ordinal);

    // Where each loaded face came from, so a document can later be loaded again
    // without this source having kept the bytes. Populated when a face is read.
    private readonly ConcurrentDictionary<OpenTypeFont, string> _paths =
        new(ReferenceEqualityComparer.Instance);

    public FontDirectorySource(
        IReadOnlyList<string> directories,
        IReadOnlyDictionary<string, string> preferredFiles = null,
        Func<IReadOnlyList<OpenTypeFont>> scriptFallbacks = null)
    {
        _directories = directories;
        // No preferred files means only the scan is used.
        _preferredFiles = preferredFiles ?? new Dictionary<string, string>();
        _fallbacks = scriptFallbacks ?? (() => Array.Empty<OpenTypeFont>());
        _index = new Lazy<Dictionary<string, (string File, int Index)>>(
            Scan, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<OpenTypeFont> ScriptFallbacks =>
        _fallbackList ??= _fallbacks();

    /// <summary>The file this face was loaded from, if known.</summary>
    public string PathOf(OpenTypeFont font) =>
        _paths.TryGetValue(font, out var path) ? path : null;

    /// <summary>Records where a face was found, for later <see cref="PathOf"/> lookups.</summary>
    /// <remarks>Public so a host that builds a face itself can record it too.</remarks>
    public void RegisterPath(OpenTypeFont font, string path) => _paths[font] = path;

    public OpenTypeFont FindInstalled(string postScriptName)
    {
        // A null result is cached too, so a font added to a folder after its first lookup is not
        // found by this instance.
        return _loaded.GetOrAdd(postScriptName, name =>
        {
            // A named file wins over the scan.
            if (_preferredFiles.TryGetValue(name, out var file))
            {
                foreach (var directory in _directories)
                {
                    var preferred = Path.Combine(directory, file);
                    // The first directory that holds a matching file wins.
                    if (TryLoad(preferred, name) is { } font) return font;
                }
            }

            return _index.Value.TryGetValue(name, out var found)
                ? TryLoad(found.File, name)
                : null;
        });
    }

    /// <summary>Reads one file, guarding against a file that changed since the scan saw it.</summary>
    /// <remarks>
    /// A font that fails to load returns null; a missing font is acceptable.
    /// </remarks>
    private OpenTypeFont TryLoad(string path, string postScriptName)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var font = OpenTypeFont.Load(File.ReadAllBytes(path), postScriptName);
            // The file may have changed since the scan. Record the face only if
            // it is truly the one asked for; otherwise fail-soft.
            if (font.PostScriptName != postScriptName) return null;
            _paths[font] = path;
            return font;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Builds the name index: every PostScript name in every readable font file.</summary>
    private Dictionary<string, (string File, int Index)> Scan()
    {
        var index = new Dictionary<string, (string File, int Index)>(StringComparer.Ordinal);

        // A directory that is missing, or a file that is not a font we read, is
        // skipped rather than fatal. The first file found for a name wins, in the
        // order the directories were given.
        foreach (var directory in _directories)
        {
            IEnumerable<string> files;
            try
            {
                if (!Directory.Exists(directory)) continue;
                files = Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                try
                {
                    // The index is the face's position among named faces only. A nameless face is
                    // skipped, so later faces shift down in the index.
                    foreach (var (name, i) in ReadPostScriptNames(file).Select((n, i) => (n, i)))
                        index.TryAdd(name, (file, i));
                }
                catch
                {
                    // A font that will not read is skipped.
                }
            }
        }
        return index;
    }

    /// <summary>Every PostScript name a font file carries, in face order.</summary>
    /// <remarks>
    /// A face without a name is skipped.
    /// </remarks>
    public static IReadOnlyList<string> ReadPostScriptNames(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[12];
        // Files shorter than 12 bytes are not fonts.
        if (fs.Read(head, 0, 12) != 12) return [];

        var tag = BinaryPrimitives.ReadUInt32BigEndian(head);

        // One offset for a plain font; many for a collection.
        var offsets = new List<uint>();
        // The collection header tag.
        if (tag == 0x74746366)
        {
            // A negative count, from a high bit set, makes the array size negative and throws.
            // Scan catches this and skips the file.
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
            // At most 256 members are read.
            var rest = new byte[4 * Math.Min(count, 256)];
            fs.ReadExactly(rest);
            for (int i = 0; i < rest.Length / 4; i++)
                offsets.Add(BinaryPrimitives.ReadUInt32BigEndian(rest.AsSpan(4 * i)));
        }
        else
        {
            offsets.Add(0);
        }

        var names = new List<string>();
        foreach (var offset in offsets)
        {
            // Each face's failure throws out of the whole file, so one damaged member skips the
            // rest.
            if (ReadOne(fs, offset) is { Length: > 0 } name) names.Add(name);
        }
        return names;
    }

    private static string ReadOne(FileStream fs, uint fontOffset)
    {
        fs.Position = fontOffset;
        var head = new byte[12];
        fs.ReadExactly(head);
        int tableCount = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));

        // The table count is a ushort, so the directory is at most 16 × 65535 bytes.
        var directory = new byte[16 * tableCount];
        fs.ReadExactly(directory);

        for (int i = 0; i < tableCount; i++)
        {
            var entry = directory.AsSpan(16 * i);
            if (System.Text.Encoding.ASCII.GetString(entry[..4]) != "name") continue;

            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[12..]);
            // Bounds-check before allocating: a damaged directory must not drive
            // an unbounded read.
            if (length <= 0 || length > 4 * 1024 * 1024) return null;

            var table = new byte[length];
            fs.Position = offset;
            fs.ReadExactly(table);

            // Name ID 6 is the PostScript name: Windows Unicode wins, Mac Roman
            // is the fallback.
            int recordCount = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2));
            int stringOffset = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));
            string macName = null;
            for (int r = 0; r < recordCount; r++)
            {
                var record = table.AsSpan(6 + 12 * r);
                int platform = BinaryPrimitives.ReadUInt16BigEndian(record);
                int encoding = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
                ushort nameId = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
                int nameLength = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
                int nameOffset = BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
                // Records whose string would run past the table end are skipped.
                if (nameId != 6 || stringOffset + nameOffset + nameLength > table.Length) continue;

                if (platform == 3 && (encoding == 1 || encoding == 0))
                    return System.Text.Encoding.BigEndianUnicode.GetString(table, stringOffset + nameOffset, nameLength).Trim();
                if (platform == 1 && encoding == 0 && macName is null)
                    macName = System.Text.Encoding.Latin1.GetString(table, stringOffset + nameOffset, nameLength).Trim();
            }
            return macName;
        }
        // A face without a name table gives null.
        return null;
    }
}
