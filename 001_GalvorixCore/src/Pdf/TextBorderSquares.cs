/*
 * Keeps square annotations in step with the groups of placed text they frame. Read and ReadPage
 * list the squares that qualify, and WantedOn works out which frames each page should have. Sync
 * matches the two by group id. A square that already agrees keeps its content, with only /F set to
 * 4. A square that disagrees is rewritten in place by Fill, orphans and duplicates are removed
 * from /Annots, and a new annotation is added for each group that has no square. Fill writes the
 * geometry, the colour, the markers and a Form XObject appearance built by AppearanceContent.
 */
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Квадратные аннотации-рамки вокруг групп размещённого текста: чтение и расстановка по страницам.
/// </summary>
public static class TextBorderSquares
{
    /// <summary>
    /// A square qualifies only when all three hold: subtype /Square, a readable /BravelyTextBorder
    /// key and a non-empty group id.
    /// </summary>
    public static bool IsSquare(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);

        // SubtypeOf yields null for anything that is not a name, so such entries fail here instead
        // of throwing.
        if (SubtypeOf(annot) != "/Square")
            return false;
        if (PdfTextString.Read(annot.Elements["/BravelyTextBorder"]) == null)
            return false;

        return GroupIdOf(annot) != null;
    }

    /// <summary>
    /// Идентификатор группы, к которой относится рамка, или null, если он не записан или пуст.
    /// </summary>
    public static string GroupIdOf(PdfDictionary square)
    {
        // Null and empty ids both collapse to null, so callers treat an empty group id as absent.
        string? id = PdfTextString.Read(square.Elements["/BravelyTextGroup"]);
        if (!string.IsNullOrEmpty(id))
            return id;

        return null!;
    }

    /// <summary>Все квадраты документа в порядке страниц.</summary>
    public static IReadOnlyList<TextBorderSquare> Read(PdfDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        List<TextBorderSquare> squares = [];
        // Pages are visited in ascending order, so the result is the page lists joined one after
        // another.
        for (int page = 0; page < doc.PageCount; page++)
            squares.AddRange(ReadPage(doc, page));
        return squares;
    }

    /// <summary>Квадраты одной страницы, в порядке расстановки.</summary>
    public static IReadOnlyList<TextBorderSquare> ReadPage(PdfDocument doc, int pageIndex)
    {
        List<TextBorderSquare> squares = [];
        // A page without /Annots gives an empty list, not an error.
        PdfArray? annots = PlacedTextReader.Annots(doc.Pages[pageIndex]);
        if (annots == null)
            return squares;

        // The slot counts every entry of /Annots, non-squares included, so AnnotIndex indexes the
        // full array and not this list.
        for (int slot = 0; slot < annots.Elements.Count; slot++)
        {
            PdfDictionary? annot = PlacedTextReader.Resolve(annots.Elements[slot]);
            if (annot == null || !IsSquare(annot))
                continue;

            // The id cannot be null here because IsSquare checked it; a missing /Rect is reported
            // as a zero rectangle.
            squares.Add(new TextBorderSquare(
                PageIndex: pageIndex,
                AnnotIndex: slot,
                GroupId: GroupIdOf(annot)!,
                Rect: PlacedTextReader.ReadRect(annot) ?? new RectD(0, 0, 0, 0),
                Key: PdfTextString.Read(annot.Elements["/BravelyTextBorder"])));
        }
        return squares;
    }

    // Какие рамки должны стоять на странице: по одной на каждую файловую группу с заданной границей.
    internal static List<Wanted> WantedOn(PdfPage page, int pageIndex)
    {
        List<Wanted> wanted = [];
        // Legacy and empty groups get no frame, and the first member's keys stand for the whole
        // group.
        foreach (FileGroup file in PlacedTextReader.FileGroups(page, pageIndex))
        {
            if (file.Legacy || file.Members.Count == 0)
                continue;

            TextBorder? border = TextBorderCodec.Decode(file.Members[0].BorderKey);
            if (border == null)
                continue;

            // Lane data is decoded only when the group's width is set; otherwise the frame
            // encloses the members' own rectangles.
            TextLaneSpec? lanes = PlacedTextReader.WidthSetOf(file)
                ? TextLaneSpec.Decode(file.Members[0].LanesJson)
                : null;

            RectD frame = lanes != null
                ? TextBorderGeometry.Frame(file.Members.Select(m => (m.Line, m.Rect)), lanes,
                    widthSet: true, border.Weight)
                : TextBorderGeometry.Frame(file.Members.Select(m => m.Rect), border.Weight);
            // A null frame means there is nothing to enclose, so no square is wanted for that
            // group.
            if (frame.IsNull)
                continue;

            wanted.Add(new Wanted(file.Id, border, frame));
        }
        return wanted;
    }

    /// <summary>Расстановка рамок по всему документу.</summary>
    public static TextBorderSyncSummary Sync(PdfDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        TextBorderSyncSummary sum = TextBorderSyncSummary.None;
        for (int page = 0; page < doc.PageCount; page++)
            sum = sum.Plus(Sync(doc, page));
        return sum;
    }

    /// <summary>Расстановка рамок одной страницы.</summary>
    public static TextBorderSyncSummary Sync(PdfDocument doc, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(doc);

        PdfPage page = doc.Pages[pageIndex];
        PdfArray? annots = PlacedTextReader.Annots(page);
        // Wanted frames are computed before the scan so that matching can find them by id.
        List<Wanted> wanted = WantedOn(page, pageIndex);
        // A page with no /Annots but some wanted frames carries on, because new squares must still
        // be created.
        if (annots == null && wanted.Count == 0)
            return TextBorderSyncSummary.None;

        // TryAdd keeps the first wanted entry for a repeated id.
        Dictionary<string, Wanted> byId = new(StringComparer.Ordinal);
        foreach (Wanted w in wanted)
            byId.TryAdd(w.Id, w);

        HashSet<string> kept = new(StringComparer.Ordinal);
        HashSet<int> leaving = [];
        int refreshed = 0;
        int rewritten = 0;

        if (annots != null)
        {
            for (int slot = 0; slot < annots.Elements.Count; slot++)
            {
                PdfDictionary? annot = PlacedTextReader.Resolve(annots.Elements[slot]);
                if (annot == null || !IsSquare(annot))
                    continue;

                string id = GroupIdOf(annot)!;
                // The first square for an id claims it. With squares A, A, B and only A wanted,
                // slot 0 is kept, slot 1 leaves as a duplicate and slot 2 leaves as an orphan.
                if (!byId.TryGetValue(id, out Wanted? want) || kept.Contains(id))
                {
                    leaving.Add(slot); // сирота группы или старое наслоение
                    continue;
                }

                kept.Add(id);
                // A matching square keeps its content; only /F is forced to 4. It counts as
                // refreshed whether or not /F changed.
                if (InStep(annot, want))
                {
                    if (!PlacedTextReader.TryNumber(annot.Elements["/F"], out double flags) || (int)flags != 4)
                        annot.Elements["/F"] = new PdfInteger(4);
                    refreshed++;
                }
                else
                {
                    // Rewriting reuses the same dictionary, so existing references to it stay
                    // valid.
                    Fill(doc, annot, want, rewrite: true);
                    rewritten++;
                }
            }
        }

        List<PdfItem> fresh = [];
        foreach (Wanted w in wanted)
        {
            // Groups that already have a square are skipped; every other group gets a new
            // annotation.
            if (kept.Contains(w.Id))
                continue;

            PdfDictionary annot = new(doc) { Elements = { ["/Type"] = new PdfName("/Annot") } };
            // The annotation is registered as an indirect object so its Reference can go into
            // /Annots.
            doc.Internals.AddObject(annot);
            Fill(doc, annot, w, rewrite: false);
            fresh.Add(annot.Reference);
        }

        // The array is rebuilt only when something leaves or arrives; otherwise its order is
        // untouched.
        if (leaving.Count > 0 || fresh.Count > 0)
        {
            if (annots == null)
            {
                annots = new PdfArray(doc); // Annots не было
                page.Elements["/Annots"] = annots;
            }

            // Slot numbers still match the scan because the array has not changed yet, and the
            // filter must run before Clear. New squares go at the end.
            List<PdfItem> rebuilt = annots.Elements.Where((_, slot) => !leaving.Contains(slot)).ToList();
            rebuilt.AddRange(fresh);

            annots.Elements.Clear();
            foreach (PdfItem item in rebuilt)
                annots.Elements.Add(item);
        }

        // The counts are refreshed, rewritten, created and removed, in that order.
        return new TextBorderSyncSummary(refreshed, rewritten, fresh.Count, leaving.Count);
    }

    // Совпадение полностью: геометрия, обводка, соответствие группе и отсутствие заливки.
    // /F побитовому сравнению не нужен.
    internal static bool InStep(PdfDictionary square, Wanted want)
    {
        // Any failed check leads Sync to a full rewrite instead of a refresh.
        RectD? rect = PlacedTextReader.ReadRect(square);
        if (rect == null || !TextBorderGeometry.Same(rect.Value, want.Frame))
            return false;
        if (PdfTextString.Read(square.Elements["/BravelyTextBorder"]) != TextBorderCodec.Encode(want.Border))
            return false;
        if (GroupIdOf(square) != want.Id)
            return false;
        // The tolerance is 1E-3, so weight 1.0004 matches 1.0 but 1.001 does not.
        if (Math.Abs(WeightOf(square) - want.Border.Weight) >= 1E-3)
            return false;
        if (IsFilled(square))
            return false;
        return true;
    }

    /// <summary>
    /// Толщина обводки самой аннотации: из <c>/BS</c>, если он есть, иначе из <c>/Border</c>, по умолчанию 1.
    /// </summary>
    public static double WeightOf(PdfDictionary square)
    {
        // /BS wins even without /W, giving 1. Otherwise the third element of /Border is the width:
        // [0 0 2] gives 2.
        PdfDictionary? bs = PlacedTextReader.Resolve(square.Elements["/BS"]);
        if (bs != null)
            return PlacedTextReader.TryNumber(bs.Elements["/W"], out double bsW) ? bsW : 1;

        PdfArray? border = square.Elements["/Border"] switch { PdfArray a => a, PdfReference { Value: PdfArray a } => a, _ => null };
        if (border is { Elements.Count: >= 3 } && PlacedTextReader.TryNumber(border.Elements[2], out double ray))
            return ray;

        return 1;
    }

    // Заливкой считается любой /IC, кроме отсутствующего и пустого массива.
    private static bool IsFilled(PdfDictionary square)
    {
        // A non-array value such as a number counts as a fill; only a missing value or an empty
        // array does not.
        return square.Elements["/IC"] switch
        {
            PdfArray ic => ic.Elements.Count > 0,
            PdfReference { Value: PdfArray ic } => ic.Elements.Count > 0,
            null => false,
            _ => true,
        };
    }

    // Перескройка переписывает геометрию, обводку, маркеры и оформление; прочие ключи аннотации остаются как были.
    private static void Fill(PdfDocument doc, PdfDictionary d, Wanted want, bool rewrite)
    {
        // Only rewrites drop stale keys; a fresh dictionary has none to remove.
        if (rewrite)
            foreach (string key in DropOnRewrite)
                d.Elements.Remove(key);

        // Corners are rounded to 4 places away from zero, for example 10.12345 becomes 10.1235, so
        // /Rect and the BBox size below come from the same rounded values.
        double left = R4(want.Frame.MinX);
        double bottom = R4(want.Frame.MinY);
        double right = R4(want.Frame.MaxX);
        double top = R4(want.Frame.MaxY);
        Rgb24 rgb = want.Border.Rgb;
        double width = want.Border.Weight;

        d.Elements["/Subtype"] = new PdfName("/Square");
        d.Elements["/Rect"] = new PdfArray(doc, AppearanceWriter.Real(left),
            AppearanceWriter.Real(bottom), AppearanceWriter.Real(right), AppearanceWriter.Real(top));
        // Each channel is scaled to 0..1 and rounded to 7 places: 255 gives 1 and 128 gives
        // 0.5019608.
        d.Elements["/C"] = new PdfArray(doc, Channel(rgb.R), Channel(rgb.G), Channel(rgb.B));

        PdfDictionary bs = new(doc);
        bs.Elements["/W"] = AppearanceWriter.Real(width);
        d.Elements["/BS"] = bs;

        // Flag 4 is the PDF Print bit.
        d.Elements["/F"] = new PdfInteger(4); // обводка при печати

        d.Elements["/BravelyTextBorder"] = PdfTextString.Create(TextBorderCodec.Encode(want.Border));
        d.Elements["/BravelyTextGroup"] = PdfTextString.Create(want.Id);

        // Поток оформления ставится всегда, чтобы обводку рисовали и другие программы.
        double w = right - left;
        // The BBox starts at the origin and spans the rounded /Rect size, so the appearance maps
        // onto /Rect.
        double h = top - bottom;
        PdfDictionary xobj = new(doc);
        xobj.Elements["/Type"] = new PdfName("/XObject");
        xobj.Elements["/Subtype"] = new PdfName("/Form");
        xobj.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0),
            AppearanceWriter.Real(w), AppearanceWriter.Real(h));
        xobj.Elements["/Resources"] = new PdfDictionary(doc);

        AppearanceWriter.SetStream(xobj, System.Text.Encoding.ASCII.GetBytes(AppearanceContent(w, h, want.Border)));
        // The form is indirect so that /AP /N can refer to it.
        doc.Internals.AddObject(xobj);

        PdfDictionary ap = new(doc);
        ap.Elements["/N"] = xobj.Reference;
        d.Elements["/AP"] = ap;
    }

    /// <summary>
    /// Содержимое потока оформления: прямоугольник, обведённый внутри <c>/Rect</c> с отступом в половину толщины.
    /// </summary>
    public static string AppearanceContent(double width, double height, TextBorder border)
    {
        ArgumentNullException.ThrowIfNull(border);

        double w = border.Weight;
        Rgb24 rgb = border.Rgb;

        // The path is inset by half the weight so the stroke stays inside the BBox. With width 100
        // and weight 2 the rectangle runs from 1 to 99, and the stroke covers 0 to 100. The state
        // is saved and restored around the stroke, which uses butt caps and mitre joins.
        return string.Concat(
            $"q {AppearanceWriter.N(w)} w 0 J 0 j {C(rgb.R)} {C(rgb.G)} {C(rgb.B)} RG "
            + $"{AppearanceWriter.N(w / 2)} {AppearanceWriter.N(w / 2)} "
            + $"{AppearanceWriter.N(width - w)} {AppearanceWriter.N(height - w)} re S Q");
    }

    // Ключи, которые снимаются при перескройке перед записью рамки заново.
    private static readonly string[] DropOnRewrite =
    [
        "/AAPL:AKExtras", "/IC", "/CA", "/ca", "/Border", "/BE", "/RD", "/AS",
        "/BravelyText", "/BravelyTextLine", "/BravelyTextFull", "/BravelyTextLanes", "/BravelyTextFont",
        "/BravelyShape", "/BravelyShapeFilled", "/BravelyShapeInk",
        "/BravelyShapeOpacity", "/BravelyShapeWeight",
    ];

    /// <summary>
    /// Both a direct name and a referenced name object are accepted; anything else gives null.
    /// </summary>
    private static string SubtypeOf(PdfDictionary d) => d.Elements["/Subtype"] switch
    {
        PdfName n => n.Value,
        PdfReference { Value: PdfNameObject n } => n.Value,
        _ => null!,
    };

    private static double R4(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Formatting uses the invariant culture and drops trailing zeros: 0 gives "0" and 128 gives
    /// "0.5019608".
    /// </summary>
    private static string C(byte channel) => Math.Round(channel / 255d, 7, MidpointRounding.AwayFromZero).ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>
    /// The rounding is the same as in C, so /C and the appearance stream carry the same colour.
    /// </summary>
    private static PdfReal Channel(byte channel) => new(Math.Round(channel / 255d, 7, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A frame Sync should ensure: the group id, the decoded border and the frame rectangle in page
    /// coordinates.
    /// </summary>
    internal sealed record Wanted(string Id, TextBorder Border, RectD Frame);
}
