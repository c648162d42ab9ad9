using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Marks;

/// <summary>Reads the highlight, ink, note, replacement and cover annotations of a document as marks.</summary>
public static class MarkReader
{
    /// <summary>The /NM prefix of a paired edit's members: "galvorix-edit:{id}:{role}".</summary>
    public const string PairPrefix = "galvorix-edit:";

    /// <summary>The private key that carries a pair member's "{id}:{role}".</summary>
    public const string KeyEditPair = "/BravelyEditPair";

    /// <summary>The roles of a pair's members: the cover over the original text, and the new text.</summary>
    public const string RoleCover = "cover";
    public const string RoleText = "text";

    /// <summary>The private key marking a note whose size the user set.</summary>
    public const string KeyUserSized = "/BravelySized";

    public static string EditPairValue(string id, string role) => id + ":" + role;

    public static string PairName(string id, string role) => PairPrefix + EditPairValue(id, role);

    public static IReadOnlyList<Mark> Read(PdfDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var marks = new List<Mark>();
        for (var p = 0; p < doc.PageCount; p++) marks.AddRange(ReadPage(doc, p));
        return marks;
    }

    public static IReadOnlyList<Mark> ReadPage(PdfDocument doc, int pageIndex)
    {
        var page = doc.Pages[pageIndex];
        return FileMarks(page, pageIndex).Select(f => f.Model).ToList();
    }

    /// <summary>The kind of mark an annotation is, or null when it is none.</summary>
    public static MarkKind? KindOf(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        switch (annot.Elements.GetName("/Subtype"))
        {
            // Free text that belongs to placed text is left to that reader and is not a mark.
            case "/FreeText" when PlacedTextReader.IsMember(annot): return null;
            case "/FreeText": return PairOf(annot).HasValue ? MarkKind.Replacement : MarkKind.Note;
            case "/Square":
                // Squares that are shapes or text borders belong elsewhere; a square is a cover
                // only when it is the cover role of a pair or is filled white.
                if (annot.Elements.ContainsKey("/BravelyShape") || TextBorderSquares.IsSquare(annot)) return null;
                return PairOf(annot) is { Role: var role } && role == RoleCover ? MarkKind.Cover : IsWhite(Components(annot.Elements["/IC"])) ? MarkKind.Cover : null;
            case "/Highlight": return MarkKind.Highlight;
            case "/Ink" when annot.Elements.ContainsKey("/BravelyShape"): return null; // a shape: ShapeReader owns it, not the marker.
            case "/Ink": return MarkKind.Ink;
            default: return null;
        }
    }

    /// <summary>The (id, role) pair an annotation belongs to: from the private pair key, else from an /NM that carries the pair prefix.</summary>
    public static (string Id, string Role)? PairOf(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        // The private key wins over /NM; an /NM counts only when it starts with the pair prefix.
        return SplitPair(PdfTextString.Read(annot.Elements[KeyEditPair])) is { } own ? own
            : PdfTextString.Read(annot.Elements["/NM"]) is var name && IsPairName(name) ? SplitPair(name![PairPrefix.Length..])
            : null;
    }

    /// <summary>Whether an /NM string is one a pair member wrote: the prefix, exactly.</summary>
    internal static bool IsPairName(string? name) => name is not null && name.StartsWith(PairPrefix, StringComparison.Ordinal);

    /// <summary>An id/role body's two halves, split at the last colon.</summary>
    private static (string Id, string Role)? SplitPair(string? body)
    {
        if (body is null) return null;
        // The split is at the last colon, so an id that holds colons survives, while a role never
        // can.
        var colon = body.LastIndexOf(':');
        return colon >= 0 ? (body[..colon], body[(colon + 1)..]) : null;
    }

    /// <summary>The annotations the page stores as marks, in page order with the index each was read at.</summary>
    internal static List<FileMark> FileMarks(PdfPage page, int pageIndex)
    {
        var marks = new List<FileMark>();
        if (PlacedTextReader.Annots(page) is not { } annots) return marks;
        var rotationDegrees = PageThumbnail.Rotation(page); // read once a page, not once an annotation.
        for (var i = 0; i < annots.Elements.Count; i++)
        {
            var item = annots.Elements[i];
            if (PlacedTextReader.Resolve(item) is not { } dict || KindOf(dict) is not { } kind || ToModel(dict, kind, pageIndex) is not { } model) continue;
            // A direct annotation has no reference, and the source then records object 0,
            // generation 0.
            var id = dict.Reference?.ObjectID;
            // Each model carries its source identity and the page rotation, so later edits can
            // find the file object and map coordinates.
            model = model with { Source = new MarkSource(id?.ObjectNumber ?? 0, id?.GenerationNumber ?? 0, model, rotationDegrees) };
            marks.Add(new FileMark { Dict = dict, AnnotsItem = item, AnnotIndex = i, Model = model });
        }
        return marks;
    }

    private static Mark? ToModel(PdfDictionary d, MarkKind kind, int pageIndex)
    {
        // A missing or unreadable /Rect becomes an empty rect at the origin rather than skipping
        // the mark.
        var rect = PlacedTextReader.ReadRect(d) ?? new RectD(0, 0, 0, 0);
        switch (kind)
        {
            case MarkKind.Note:
            {
                var (face, size, ink) = Text(d);
                return new NoteMark
                {
                    Id = Guid.NewGuid(),
                    PageIndex = pageIndex,
                    Rect = rect,
                    Text = NoteLayout.Normalize(PdfTextString.Read(d.Elements["/Contents"])),
                    Face = face,
                    Size = size,
                    Ink = ink,
                    Background = MarkPalette.HexOf(Components(d.Elements["/C"])),
                    UserSized = PdfTextString.Read(d.Elements[KeyUserSized]) == "1",
                    Alignment = AlignmentOf(d),
                };
            }
            case MarkKind.Replacement:
            {
                var (face, size, ink) = Text(d);
                return new ReplacementMark
                {
                    Id = Guid.NewGuid(),
                    PageIndex = pageIndex,
                    Rect = rect,
                    PairId = PairOf(d)!.Value.Id,
                    Text = NoteLayout.Normalize(PdfTextString.Read(d.Elements["/Contents"])),
                    Face = face,
                    Size = size,
                    Ink = ink,
                };
            }
            case MarkKind.Cover:
                return new CoverMark
                {
                    Id = Guid.NewGuid(),
                    PageIndex = pageIndex,
                    Rect = rect,
                    PairId = PairOf(d) is { Role: RoleCover } pair ? pair.Id : null,
                };
            case MarkKind.Highlight:
            {
                var quads = QuadsOf(d);
                // A highlight without usable quad points takes one quad from its rect.
                if (quads.Count == 0) quads.Add(Quad.Of(rect));
                var highlight = new HighlightMark
                {
                    Id = Guid.NewGuid(),
                    PageIndex = pageIndex,
                    Quads = quads,
                    Ink = MarkPalette.HexOf(Components(d.Elements["/C"])) ?? MarkPalette.Yellow,
                    Opacity = OpacityOf(d),
                };
                // The file rect is kept only when it differs from the quads' bounds, so a later
                // write can keep the rect the file had.
                return Mark.Near(highlight.QuadBounds, rect) ? highlight : highlight with { FileRect = rect };
            }
            case MarkKind.Ink:
            {
                var paths = PathsOf(d);
                // An ink annotation with no readable path is dropped, not shown as an empty mark.
                if (paths.Count == 0) return null;
                return new InkMark
                {
                    Id = Guid.NewGuid(),
                    PageIndex = pageIndex,
                    Paths = paths,
                    Ink = MarkPalette.HexOf(Components(d.Elements["/C"])) ?? "#000000",
                    Weight = ShapeReader.BorderWidth(d) ?? 1,
                    FileRect = rect,
                };
            }
            default:
                return null;
        }
    }

    /// <summary>The face, size and colour /DA names, with Helvetica, 12 pt and black where it names none.</summary>
    private static (string Face, double Size, string Ink) Text(PdfDictionary d)
    {
        var da = DefaultAppearance.Read(d.Elements["/DA"]);
        var face = string.IsNullOrEmpty(da?.FontName) ? "Helvetica" : da.FontName;
        var size = da?.FontSize is double s && s > 0 && double.IsFinite(s) ? s : 12;
        var ink = da?.Color?.Hex ?? "#000000";
        return (face, size, ink);
    }

    private static int AlignmentOf(PdfDictionary d) =>
        PlacedTextReader.TryNumber(d.Elements["/Q"], out var q) && (q == 1 || q == 2) ? (int)q : 0;

    /// <summary>A number array's values, direct or by reference; null when it is missing, empty or holds anything but numbers.</summary>
    internal static double[]? Components(PdfItem? item)
    {
        var array = item switch
        {
            PdfArray direct => direct,
            PdfReference { Value: PdfArray referenced } => referenced,
            _ => null,
        };
        if (array is null || array.Elements.Count == 0) return null;
        var values = new double[array.Elements.Count];
        for (var i = 0; i < values.Length; i++)
            if (!PlacedTextReader.TryNumber(array.Elements[i], out values[i])) return null;
        return values;
    }

    private static bool IsWhite(double[]? c) => MarkPalette.HexOf(c) == "#FFFFFF";

    private static List<Quad> QuadsOf(PdfDictionary d)
    {
        var quads = new List<Quad>();
        if (Components(d.Elements["/QuadPoints"]) is not { } v) return quads;
        // Trailing values that do not fill a full quad of eight are ignored.
        for (var i = 0; i + 7 < v.Length; i += 8)
            quads.Add(new Quad(new PointD(v[i], v[i + 1]), new PointD(v[i + 2], v[i + 3]), new PointD(v[i + 4], v[i + 5]), new PointD(v[i + 6], v[i + 7])));
        return quads;
    }

    private static List<IReadOnlyList<PointD>> PathsOf(PdfDictionary d)
    {
        var paths = new List<IReadOnlyList<PointD>>();
        var inkList = d.Elements["/InkList"] switch
        {
            PdfArray direct => direct,
            PdfReference { Value: PdfArray referenced } => referenced,
            _ => null,
        };
        if (inkList is null) return paths;
        foreach (var entry in inkList.Elements)
        {
            // An entry with fewer than two numbers is skipped; with an odd count the last value is
            // dropped.
            if (Components(entry) is not { Length: >= 2 } v) continue;
            var path = new List<PointD>(v.Length / 2);
            for (var i = 0; i + 1 < v.Length; i += 2) path.Add(new PointD(v[i], v[i + 1]));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>The annotation's /CA, else the first fill alpha its normal appearance's graphics states set, else opaque.</summary>
    internal static double OpacityOf(PdfDictionary d)
    {
        // /CA wins over the appearance, and any value is clamped to 0..1.
        if (PlacedTextReader.TryNumber(d.Elements["/CA"], out var ca) && double.IsFinite(ca)) return Math.Clamp(ca, 0, 1);
        if (Normal(d) is { } normal
            && PlacedTextReader.Resolve(normal.Elements["/Resources"]) is { } resources
            && PlacedTextReader.Resolve(resources.Elements["/ExtGState"]) is { } states)
        {
            // The first state that sets a finite /ca is used, in the dictionary's key order.
            foreach (var key in states.Elements.Keys)
            {
                if (PlacedTextReader.Resolve(states.Elements[key]) is { } state && PlacedTextReader.TryNumber(state.Elements["/ca"], out var fill) && double.IsFinite(fill))
                    return Math.Clamp(fill, 0, 1);
            }
        }
        return 1;
    }

    /// <summary>The normal appearance stream: /AP /N itself, or the state /AS picks from it.</summary>
    internal static PdfDictionary? Normal(PdfDictionary d)
    {
        if (PlacedTextReader.Resolve(d.Elements["/AP"]) is not { } ap) return null;
        if (PlacedTextReader.Resolve(ap.Elements["/N"]) is not { } normal) return null;
        // A stream here is the appearance itself; otherwise /N is a dictionary of states and /AS
        // must name one that has a stream.
        if (normal.Stream is not null) return normal;
        var state = d.Elements.GetName("/AS");
        if (string.IsNullOrEmpty(state)) return null;
        return PlacedTextReader.Resolve(normal.Elements[state]) is { Stream: not null } appearance ? appearance : null;
    }
}
