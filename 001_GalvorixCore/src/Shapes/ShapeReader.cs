using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;

using PdfSharp.Pdf;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Reads Bravely's shape annotations back. The receiving half of the round: <see cref="ShapeWriter"/> tags a geometric annotation with private keys;
/// this turns it into a <see cref="ShapeModel"/> so it opens editable, decoded from the annotation's keys rather than its appearance stream.
/// An annotation that is not one of ours — anyone else's line, highlight, ink mark — is neither claimed nor damaged.
/// </summary>
public static class ShapeReader
{
    /// <summary>The kind of shape, as <see cref="ShapeKind.RawValue"/>, so this file round-trips with Bravely's.</summary>
    public const string KeyKind = "/BravelyShape";

    /// <summary>The shape's own fill opacity: the annotation's <c>/CA</c> is stamped alpha, which does not round-trip.</summary>
    public const string KeyOpacity = "/BravelyShapeOpacity";

    /// <summary>Whether the shape's interior is painted: "1", or absent for an outline.</summary>
    public const string KeyFilled = "/BravelyShapeFilled";

    /// <summary>The shape's own stroke weight.</summary>
    public const string KeyWeight = "/BravelyShapeWeight";
    /// <summary>The shape's own ink: recovered exactly, where /C comes back through an 8-bit rounding.</summary>
    public const string KeyInk = "/BravelyShapeInk";

    /// <summary>Every shape in the file, in document and annotation order.</summary>
    public static IReadOnlyList<ShapeModel> Read(PdfDocument doc)
    {
        // Shapes come page by page in page order; each ShapeModel's Id is a new Guid on every
        // read, so Ids are not stable across reads.
        var shapes = new List<ShapeModel>();

        for (var i = 0; i < doc.PageCount; ++i)
        {
            shapes.AddRange(ReadPage(doc, i));
        }

        return shapes;
    }

    /// <summary>The shapes on one page, read from its annotations.</summary>
    public static IReadOnlyList<ShapeModel> ReadPage(PdfDocument doc, int pageIndex) =>
        FileShapes(doc.Pages[pageIndex], pageIndex).Select(f => f.Model).ToList();

    /// <summary>The kind an annotation carries, or <c>null</c> when it carries none — or an unknown one.</summary>
    public static ShapeKind? KindOf(PdfDictionary annot) => ShapeKinds.FromRawValue(TextKey(annot, KeyKind));

    /// <summary>True when this annotation is a shape of ours: it carries a known <see cref="KeyKind"/> and, when it is a Line annotation, both ends in its <c>/L</c>.</summary>
    public static bool IsShape(PdfDictionary annot) => KindOf(annot) is not null && Loads(annot);

    /// <summary>The style an annotation implies, with the private keys preferred where they hold something the stroke cannot say.</summary>
    public static ShapeStyle StyleOf(PdfDictionary annot)
    {
        // An annotation with no known kind is styled as a Rectangle.
        var kind = KindOf(annot) ?? ShapeKind.Rectangle;
        var opacity = NumberKey(annot, KeyOpacity) ?? 1;

        if (kind == ShapeKind.Star)
        {
            // Only the exact text "1" counts as filled; any other value, or no value at all, means
            // outline.
            var filled = TextKey(annot, KeyFilled) == "1";
            // The weight falls back from the private key to the annotation's border, then to the
            // default style's weight.
            var weight = NumberKey(annot, KeyWeight) ?? BorderWidth(annot) ?? ShapeStyle.Fresh.Weight;
            var recovered = TextKey(annot, KeyInk);

            // Recovered where the writer stamped it, read back from /C otherwise.
            var ink = ShapeInk.IsValid(recovered) ? recovered! : InkOfColour(annot.Elements["/C"]);

            return new ShapeStyle(filled, ink, weight, opacity);
        }

        // The interior belongs to the closed kinds alone.
        var isFilled = ShapeKinds.IsClosed(kind) && HasInteriorColour(annot);
        var ink2 = InkOfColour(annot.Elements["/C"]);

        // With no border width given, the stroke is 1 wide.
        return new ShapeStyle(isFilled, ink2, BorderWidth(annot) ?? 1, opacity);
    }

    /// <summary>The two ends a Line annotation's <c>/L</c> holds, in the annotation's own space, or two origins when it holds none; <paramref name="annot"/> should be a shape the
    /// <seealso cref="IsShape(PdfDictionary)"/> test has loaded.</summary>
    public static (PointD From, PointD To) LineEndsOf(PdfDictionary annot) =>
        ReadL(annot) is { } l ? (l.From, l.To) : (new PointD(0, 0), new PointD(0, 0));

    /// <summary>The two ends of a Line annotation's <c>/L</c>, or <c>null</c> when it has no four numbers there.</summary>
    private static (PointD From, PointD To)? ReadL(PdfDictionary d)
    {
        // Any extra entries past the first four are ignored.
        if (Array(d.Elements["/L"]) is not { Elements.Count: >= 4 } l)
        {
            return null;
        }

        Span<double> v = stackalloc double[4];

        for (var i = 0; i < 4; ++i)
        {
            // One non-numeric entry rejects the whole /L, so a half-readable line is never built.
            if (!PlacedTextReader.TryNumber(l.Elements[i], out v[i]))
            {
                return null;
            }
        }

        return (new PointD(v[0], v[1]), new PointD(v[2], v[3]));
    }

    /// <summary>True when an annotation carrying a shape kind also has what reading it needs: a Line annotation must hold both its ends in <c>/L</c>.</summary>
    private static bool Loads(PdfDictionary annot)
    {
        // Only Line annotations need /L; every other subtype passes this test.
        if (annot.Elements.GetName("/Subtype") != "/Line")
        {
            return true;
        }

        return ReadL(annot) is not null;
    }

    // ---------------------------------------------------------------------
    // Everything the remove and recolour operations need: the shapes of a page WITH the keys a model does not hold.
    // ---------------------------------------------------------------------

    internal static List<FileShape> FileShapes(PdfPage page, int pageIndex)
    {
        var shapes = new List<FileShape>();

        // A page without /Annots yields an empty list, not null.
        if (PlacedTextReader.Annots(page) is not { } annots)
        {
            return shapes;
        }

        for (var i = 0; i < annots.Elements.Count; ++i)
        {
            var item = annots.Elements[i];

            if (PlacedTextReader.Resolve(item) is not { } d)
            {
                // A half-saved or hostile file can carry an entry that does not resolve, or that resolves to anything but a dictionary.
                continue;
            }

            // An annotation without a known kind, or a Line without a usable /L, is passed over
            // and left untouched in the file.
            if (KindOf(d) is not { } kind || !Loads(d))
            {
                continue;
            }
            var style = StyleOf(d);
            // A missing /Rect reads as an all-zero rectangle, which FileRect keeps as well.
            var rect = PlacedTextReader.ReadRect(d) ?? new RectD(0, 0, 0, 0);

            // A direct annotation dictionary has no reference, so its source is recorded as object
            // 0, generation 0.
            var objectId = d.Reference?.ObjectID;

            // Line kinds keep their ends and leave Rect at its default, while other kinds keep the
            // rectangle.
            var model = ShapeKinds.IsLine(kind)
                ? new ShapeModel { Id = Guid.NewGuid(), PageIndex = pageIndex, Kind = kind, Start = LineEndsOf(d).From, End = LineEndsOf(d).To, Style = style }
                : new ShapeModel { Id = Guid.NewGuid(), PageIndex = pageIndex, Kind = kind, Rect = rect, Style = style };
            // Source holds the model as read, so later code can use Describes to tell whether the
            // model was edited since then.
            model = model with { Source = ShapeSource.Of(model, objectId?.ObjectNumber ?? 0, objectId?.GenerationNumber ?? 0) };

            // AnnotIndex is the position in /Annots, skipped entries included, so it lines up with
            // the file's own array.
            shapes.Add(new FileShape { Dict = d, AnnotsItem = item, AnnotIndex = i, Model = model, FileRect = rect });
        }

        return shapes;
    }

    /// <summary>The keys this reader reads: all it may take off an annotation.</summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        KeyKind, KeyOpacity, KeyFilled, KeyWeight, KeyInk,
    ];

    internal static string? TextKey(PdfDictionary d, string key) => PdfTextString.Read(d.Elements[key]);

    internal static double? NumberKey(PdfDictionary d, string key) =>
        PlacedTextReader.TryNumber(d.Elements[key], out var v) && double.IsFinite(v) ? v : null;

    private static PdfArray? Array(PdfItem? item) => item switch
    {
        PdfArray a => a,
        PdfSharp.Pdf.Advanced.PdfReference { Value: PdfArray a } => a,
        _ => null,
    };

    private static PdfDictionary? Dictionary(PdfItem? item) => item switch
    {
        PdfDictionary d => d,
        PdfSharp.Pdf.Advanced.PdfReference { Value: PdfDictionary d } => d,
        _ => null,
    };

    /// <summary>The width <c>/BS</c> (then <c>/Border</c>) gives the annotation's stroke, or <c>null</c> when it says none.</summary>
    internal static double? BorderWidth(PdfDictionary d)
    {
        if (Dictionary(d.Elements["/BS"]) is { } bs)
        {
            // A /BS with no usable /W gives 1, and /BS wins over /Border even then.
            return PlacedTextReader.TryNumber(bs.Elements["/W"], out var w) ? w : 1;
        }

        // /Border is [h v width ...]; only the third entry is read, and an array shorter than
        // three gives null.
        if (Array(d.Elements["/Border"]) is { Elements.Count: >= 3 } border
            && PlacedTextReader.TryNumber(border.Elements[2], out var width))
        {
            return width;
        }

        return null;
    }

    /// <summary>True when the annotation's <c>/IC</c> is there: what says a shape is filled.</summary>
    internal static bool HasInteriorColour(PdfDictionary d) =>
        Array(d.Elements["/IC"]) is not null;

    /// <summary>A colour from a <c>/C</c> array: one (grey), three (RGB) or four (CMYK) components, each 0–1; anything else is black.</summary>
    internal static string InkOfColour(PdfItem? item)
    {
        // Components are clamped to 0 to 1, then rounded half away from zero; for example 0.5 ×
        // 255 = 127.5 becomes 128.
        static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);

        if (Array(item) is not { } c)
        {
            return "#000000";
        }

        var v = new double[c.Elements.Count];

        for (var i = 0; i < v.Length; ++i)
        {
            // One non-numeric component makes the whole colour black.
            if (!PlacedTextReader.TryNumber(c.Elements[i], out v[i]))
            {
                return "#000000";
            }
        }

        return v.Length switch
        {
            3 => new Rgb24(B(v[0]), B(v[1]), B(v[2])).Hex,
            1 => new Rgb24(B(v[0]), B(v[0]), B(v[0])).Hex,
            4 => new Rgb24(B((1 - v[0]) * (1 - v[3])), B((1 - v[1]) * (1 - v[3])), B((1 - v[2]) * (1 - v[3]))).Hex,
            _ => "#000000",
        };
    }
}

/// <summary>One shape as the file holds it.</summary>
internal sealed class FileShape
{
    public required PdfDictionary Dict { get; init; }

    /// <summary>The entry in the page's <c>/Annots</c>, so removal can take it out of either the direct array or an indirect one.</summary>
    public required PdfItem AnnotsItem { get; init; }

    public required int AnnotIndex { get; init; }
    public required ShapeModel Model { get; init; }

    /// <summary>The annotation's own rectangle as read, in the page's own user space; all zero when it has none.</summary>
    public required RectD FileRect { get; init; }
}

/// <param name="ObjectNumber">Object number of the indirect annotation dictionary at write; 0 for a direct/inline dict — identity only.</param>
/// <param name="Generation">Generation number at write (see <paramref name="ObjectNumber"/>).</param>
/// <param name="Kind">The shape kind as written: the identity key <see cref="ShapeReader.KeyKind"/>.</param>
/// <param name="Rect">The model's <see cref="ShapeModel.Rect"/> at write.</param>
/// <param name="Start">The model's <see cref="ShapeModel.Start"/> at write.</param>
/// <param name="End">The model's <see cref="ShapeModel.End"/> at write.</param>
/// <param name="Style">The model's <see cref="ShapeStyle"/> at write.</param>
public sealed record ShapeSource(int ObjectNumber, int Generation, ShapeKind Kind, RectD Rect, PointD Start, PointD End, ShapeStyle Style)
{
    /// <summary>A source holding every field of <paramref name="model"/>, under the given object identity.</summary>
    public static ShapeSource Of(ShapeModel model, int objectNumber, int generation) =>
        new(objectNumber, generation, model.Kind, model.Rect, model.Start, model.End, model.Style);

    /// <summary>True when <paramref name="model"/> is what this says the shape is, to below the hundredth.</summary>
    public bool Describes(ShapeModel model)
    {
        // The style has to match exactly under its Equals, while positions only need to be near.
        if (model.Kind != Kind || !model.Style.Equals(Style))
        {
            return false;
        }

        return ShapeKinds.IsLine(Kind) ? Near(model.Start, Start) && Near(model.End, End) : Near(model.Rect, Rect);
    }

    /// <summary>
    /// The test is strict: a difference of exactly 0.01 does not count as near.
    /// </summary>
    internal static bool Near(PointD a, PointD b) => Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;
    internal static bool Near(RectD a, RectD b) =>
        Math.Abs(a.MinX - b.MinX) < 0.01 && Math.Abs(a.MinY - b.MinY) < 0.01
        && Math.Abs(a.MaxX - b.MaxX) < 0.01 && Math.Abs(a.MaxY - b.MaxY) < 0.01;
}
