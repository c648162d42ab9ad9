/*
 * Brings a document's detected text-field widgets into line with an in-memory list of detected
 * fields. Apply reads the detected widgets and pairs each with the model entry of the same id and
 * page. A paired widget is kept or rewritten; an unpaired one is detached. Model entries left
 * unpaired get new widgets, and each page's /Annots array is then rebuilt. Every widget that needs
 * a new look is queued, and WriteAppearances shapes all queued text before any font is embedded,
 * then builds one form XObject per widget before the form list is repaired.
 */
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Forms;

/// <summary>
/// Makes the file match the model for everything detected. Existing widgets are left in
/// place when geometry and value agree; changed model fields are rewritten, new ones are
/// created, ghost widgets are detached, and appearance streams are rebuilt from the
/// current text.
/// </summary>
public static class DetectedFieldWriter
{
    /// <summary>Keys dropped from a widget whenever it is rewritten.</summary>
    private static readonly string[] DropOnRewrite = ["/AAPL:AKExtras"];

    public static DetectedFieldWriteSummary Apply(
        PdfDocument doc, IReadOnlyList<DetectedField> model, FontCatalog catalog)
    {
        // Only widgets the reader flags as detected take part; other annotations on the pages are
        // never examined or moved.
        var detected = DetectedFieldReader.FileWidgets(doc).Where(w => w.IsDetected).ToList();
        // Ordinal keys make ids case-sensitive.
        var byId = new Dictionary<string, DetectedField>(StringComparer.Ordinal);
        foreach (var m in model)
        {
            // The first model entry for an id wins; a later entry with the same id is ignored here
            // and skipped again in the creation loop by the ReferenceEquals test.
            byId.TryAdd(m.Id, m);
        }

        int unchanged = 0, rewritten = 0, created = 0, detached = 0;
        // Holds ids already bound to a widget, so a second widget carrying the same id falls
        // through to the detach path instead of being matched twice.
        var matched = new HashSet<string>(StringComparer.Ordinal);
        // Compared by reference so exactly the entry object found in a page's /Annots array is
        // removed, not some other item that merely looks equal.
        var separate = new HashSet<PdfItem>(ReferenceEqualityComparer.Instance);
        // New widget references grouped by zero-based page index, appended to that page's /Annots
        // later.
        var appended = new Dictionary<int, List<PdfItem>>();
        var queued = new List<(PdfDictionary Widget, RectD Rect, TextFieldFormat Format, string Value)>();

        foreach (var w in detected)
        {
            // A widget binds only if its model entry sits on the same page. If the model moves a
            // field from page 0 to page 2, the old widget is detached and the creation loop makes
            // a new one on page 2.
            if (w.Id is not null && !matched.Contains(w.Id) &&
                byId.TryGetValue(w.Id, out var m) && m.PageIndex == w.PageIndex)
            {
                matched.Add(w.Id);
                var rect = PlacedTextReader.ReadRect(w.Dict);
                var value = DetectedFieldReader.TextValue(DetectedFieldReader.Inherited(w.Dict, "/V")) ?? "";
                // Unchanged means a readable /Rect within tolerance on all four edges and an
                // inherited /V, with absence read as "", equal to the model value.
                if (rect is { } existing && SameRect(existing, m.Rect) && value == m.Value)
                {
                    // A widget whose /F lost the Print bit neither displays nor prints.
                    RepairFlag(w.Dict);
                    // Even an unchanged widget is queued when it lacks a usable normal appearance,
                    // keeping its own rect, format and value.
                    if (!HasNormalAppearance(w.Dict))
                    {
                        // The widget is up to date but has no normal appearance: rebuild it.
                        queued.Add((w.Dict, existing, DetectedFieldReader.ReadFormat(w.Dict, doc), value));
                    }
                    unchanged++;
                    continue;
                }

                // Rewrite path: the listed keys are removed before the new rect, value and flags
                // are written.
                foreach (var key in DropOnRewrite)
                {
                    w.Dict.Elements.Remove(key);
                }
                w.Dict.Elements["/Rect"] = RectArray(doc, m.Rect);
                SetValue(w.Dict, m.Value);
                w.Dict.Elements["/F"] = new PdfInteger(4);
                // The format is read after the rewrite, from the widget itself, so its own or
                // inherited appearance settings are kept.
                queued.Add((w.Dict, m.Rect, DetectedFieldReader.ReadFormat(w.Dict, doc), m.Value));
                rewritten++;
                continue;
            }

            // Foreign, ghost, or duplicate of a field already bound to another widget.
            separate.Add(w.AnnotsItem);
            DetachFromParent(w.Dict);
            detached++;
        }

        // A model field with no widget yet.
        foreach (var m in model)
        {
            // Skips ids already bound, page indexes outside the document (no widget is ever
            // created for them) and later duplicates of an id.
            if (matched.Contains(m.Id) || m.PageIndex < 0 || m.PageIndex >= doc.PageCount ||
                !ReferenceEquals(byId[m.Id], m))
            {
                continue;
            }
            matched.Add(m.Id);
            var widget = NewWidget(doc, m);
            if (!appended.TryGetValue(m.PageIndex, out var list))
            {
                appended[m.PageIndex] = list = [];
            }
            // Reference is set because NewWidget registered the widget with AddObject.
            list.Add(widget.Reference!);
            // New widgets take their format from the field height, not from reading the
            // dictionary.
            queued.Add((widget, m.Rect, TextFieldFormat.ForDetectedField(m.Rect.Height), m.Value));
            created++;
        }

        for (int p = 0; p < doc.PageCount; p++)
        {
            appended.TryGetValue(p, out var fresh);
            // Pages with nothing leaving and nothing appended are returned from untouched.
            RebuildAnnots(doc, doc.Pages[p], separate, fresh);
        }

        // Runs after all /Annots edits; it touches only the queued widgets and the new appearance
        // objects.
        WriteAppearances(doc, queued, catalog);

        bool acroform = FormList.Repair(doc);

        return new DetectedFieldWriteSummary(unchanged, rewritten, created, detached, acroform);
    }

    private static bool SameRect(RectD a, RectD b) =>
        Near(a.MinX, b.MinX) && Near(a.MinY, b.MinY) && Near(a.MaxX, b.MaxX) && Near(a.MaxY, b.MaxY);

    /// <summary>
    /// Tolerance is 0.005 units: 100.003 and 100 count as the same edge, 100.01 and 100 do not.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 1.0 / 200.0;

    /// <summary>Sets /F to Print (4) unless it already is exactly that.</summary>
    private static void RepairFlag(PdfDictionary d)
    {
        // A missing or non-numeric /F, or one like 6 or 0, becomes 4; because of the int cast, a
        // stored 4.7 is also kept as is.
        if (!PlacedTextReader.TryNumber(d.Elements["/F"], out double f) || (int)f != 4)
        {
            d.Elements["/F"] = new PdfInteger(4);
        }
    }

    private static bool HasNormalAppearance(PdfDictionary d)
    {
        // /AP may be direct or a reference; /N counts only when it is a dictionary, either held
        // directly or reached through a reference.
        var n = DetectedFieldReader.Dict(d.Elements["/AP"])?.Elements["/N"];
        return n is (PdfReference { Value: PdfDictionary } or PdfDictionary);
    }

    /// <summary>An empty value removes /V.</summary>
    private static void SetValue(PdfDictionary d, string value)
    {
        // Removing /V rather than storing "" matches Apply, which reads an absent /V as the empty
        // string.
        if (value.Length == 0)
        {
            d.Elements.Remove("/V");
        }
        else
        {
            d.Elements["/V"] = PdfTextString.Create(value);
        }
    }

    /// <summary>Removes the widget from its parent's /Kids.</summary>
    private static void DetachFromParent(PdfDictionary widget)
    {
        // /Kids may be a direct array or a reference to one; anything else means there is no list
        // to remove from.
        var kids = DetectedFieldReader.Dict(widget.Elements["/Parent"])?.Elements["/Kids"] switch
        {
            PdfArray array => array,
            PdfReference { Value: PdfArray array } => array,
            _ => null,
        };
        if (kids is null)
        {
            return;
        }
        // Walking backwards lets RemoveAt run without shifting unvisited entries, so every
        // occurrence of the widget is removed.
        for (var i = kids.Elements.Count - 1; i >= 0; i--)
        {
            if (PlacedTextReader.Resolve(kids.Elements[i]) == widget)
            {
                kids.Elements.RemoveAt(i);
            }
        }
    }

    private static PdfDictionary NewWidget(PdfDocument doc, DetectedField m)
    {
        // The dictionary belongs to the document but becomes an indirect object only at AddObject
        // below.
        var widget = new PdfDictionary(doc);
        widget.Elements["/Type"] = new PdfName("/Annot");
        widget.Elements["/Subtype"] = new PdfName("/Widget");
        widget.Elements["/FT"] = new PdfName("/Tx");
        // No field flags, left quadding (/Q 0) and a zero-width border.
        widget.Elements["/Ff"] = new PdfInteger(0);
        widget.Elements["/T"] = PdfTextString.Create(m.Name);
        if (m.Value.Length > 0)
        {
            widget.Elements["/V"] = PdfTextString.Create(m.Value);
        }
        widget.Elements["/Rect"] = RectArray(doc, m.Rect);
        widget.Elements["/F"] = new PdfInteger(4);
        widget.Elements["/Q"] = new PdfInteger(0);
        widget.Elements["/Border"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        widget.Elements["/DA"] = PdfTextString.Create(DetectedFieldFormat.DefaultAppearance(m.Rect.Height));
        // Marker key stored as the text "1" on every widget this method creates.
        widget.Elements["/BravelyDetectedField"] = PdfTextString.Create("1");
        doc.Internals.AddObject(widget);
        return widget;
    }

    private static PdfArray RectArray(PdfDocument doc, RectD r) =>
        new(doc,
            AppearanceWriter.Real(r.MinX), AppearanceWriter.Real(r.MinY),
            AppearanceWriter.Real(r.MaxX), AppearanceWriter.Real(r.MaxY));

    private static void RebuildAnnots(
        PdfDocument doc, PdfPage page,
        HashSet<PdfItem> leaving, List<PdfItem>? appended)
    {
        var old = PlacedTextReader.Annots(page);
        // Returns early only when the page has no /Annots entry leaving and no new widgets to add.
        if (old is not { Elements: var el } || !el.Any(leaving.Contains))
        {
            if (appended is null || appended.Count == 0)
            {
                return;
            }
        }
        var list = new List<PdfItem>();
        if (old is not null)
        {
            list.AddRange(old.Elements.Where(i => !leaving.Contains(i)));
        }
        if (appended is not null)
        {
            list.AddRange(appended);
        }
        // A page without /Annots gets a new direct array.
        if (old is null)
        {
            old = new PdfArray(doc);
            page.Elements["/Annots"] = old;
        }
        // The existing array is refilled in place, so anything else pointing at it sees the new
        // contents; survivors keep their order and new widgets go last.
        old.Elements.Clear();
        foreach (var item in list)
        {
            old.Elements.Add(item);
        }
    }

    internal static void WriteAppearances(
        PdfDocument doc,
        List<(PdfDictionary Widget, RectD Rect, TextFieldFormat Format, string Value)> queued,
        FontCatalog? catalog)
    {
        // With an empty queue no AppearanceWriter is created and nothing is flushed.
        if (queued.Count == 0)
        {
            return;
        }
        var fonts = new AppearanceWriter(doc);

        // Shaping first, so the usage set covers every glyph before the fonts are written.
        var laid = new List<(PdfDictionary, RectD, TextFieldFormat, FieldValueLayout,
            List<IReadOnlyList<ShapedGlyph>>)>();
        foreach (var (widget, rect, format, value) in queued)
        {
            var layout = FieldTextLayout.Layout(rect, format, value, catalog);
            var runs = layout.Lines.Select(l => layout.Font.Shape(l.Text)).ToList();
            foreach (var glyphs in runs)
            {
                fonts.Use(glyphs);
            }
            laid.Add((widget, rect, format, layout, runs));
        }
        // Flush comes after every Use call, so the fonts it writes cover all glyphs from every
        // queued widget.
        fonts.Flush();

        foreach (var (widget, rect, format, layout, runs) in laid)
        {
            // The whole /AP is replaced, so only the new /N remains.
            widget.Elements["/AP"] = NormalAppearance(doc, fonts, rect, format, layout, runs);
        }
    }

    private static PdfDictionary NormalAppearance(
        PdfDocument doc, AppearanceWriter fonts, RectD rect, TextFieldFormat format,
        FieldValueLayout layout, List<IReadOnlyList<ShapedGlyph>> runs)
    {
        double width = rect.Width;
        double height = rect.Height;

        var resources = new PdfDictionary(doc);
        // The marked-content wrapper is written even when the layout is empty, giving an
        // appearance with no text.
        var content = new System.Text.StringBuilder("/Tx BMC");
        if (!layout.IsEmpty)
        {
            var fontDict = new PdfDictionary(doc);
            var names = new Dictionary<OpenTypeFont, string>(ReferenceEqualityComparer.Instance);
            string size = AppearanceWriter.N(layout.Font.Size);

            // Clips to a rectangle at the form origin, because BBox also starts at 0 0 rather than
            // at the page position.
            content.Append(" q 0 0 ").Append(AppearanceWriter.N(width)).Append(' ')
                .Append(AppearanceWriter.N(height)).Append(" re W n");

            for (int i = 0; i < layout.Lines.Count; i++)
            {
                var line = layout.Lines[i];
                content.Append(" BT");
                OpenTypeFont? font = null;
                var run = new System.Text.StringBuilder();
                // Emits the collected hex CIDs as one Tj string and empties the buffer; it does
                // nothing when no glyph is pending.
                void FlushRun()
                {
                    if (run.Length == 0)
                    {
                        return;
                    }
                    content.Append(" <").Append(run).Append("> Tj");
                    run.Clear();
                }
                bool positioned = false;
                foreach (var glyph in runs[i])
                {
                    // A font change ends the current string and selects the new font; names F1,
                    // F2, … are numbered per appearance in first-use order.
                    if (glyph.Font != font)
                    {
                        FlushRun();
                        font = glyph.Font;
                        if (!names.TryGetValue(glyph.Font, out string? fontName))
                        {
                            fontName = "F" + (names.Count + 1);
                            names[glyph.Font] = fontName;
                            fontDict.Elements["/" + fontName] = fonts.EmbeddedFont(glyph.Font);
                        }
                        content.Append(" /").Append(fontName).Append(' ').Append(size).Append(" Tf");
                        // Colour and position are set once per line, after its first Tf. The
                        // offset is relative to the rect: line.X 110 with rect.MinX 100 gives 10.
                        if (!positioned)
                        {
                            content.Append(' ').Append(Ink(format.Ink)).Append(' ')
                                .Append(AppearanceWriter.N(line.X - rect.MinX)).Append(' ')
                                .Append(AppearanceWriter.N(line.Baseline - rect.MinY)).Append(" Td");
                            positioned = true;
                        }
                    }
                    // Each glyph becomes its CID as four upper-case hex digits; CID 42 is written
                    // as 002A.
                    run.Append(fonts.Cid(glyph.Font, glyph.GlyphId).ToString("X4",
                        System.Globalization.CultureInfo.InvariantCulture));
                }
                FlushRun();
                content.Append(" ET");
            }
            content.Append(" Q");
            // /Font is added to the resources only when at least one glyph was written.
            if (names.Count > 0)
            {
                resources.Elements["/Font"] = fontDict;
            }
        }
        content.Append(" EMC");

        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = new PdfArray(doc,
            new PdfReal(0), new PdfReal(0),
            AppearanceWriter.Real(width), AppearanceWriter.Real(height));
        form.Elements["/Resources"] = resources;
        // ASCII encoding is enough because the stream holds only operators, names, numbers and hex
        // strings.
        AppearanceWriter.SetStream(form, System.Text.Encoding.ASCII.GetBytes(content.ToString()));
        doc.Internals.AddObject(form);

        // The returned /AP dictionary holds just /N, pointing at the new form by reference.
        return new PdfDictionary(doc) { Elements = { ["/N"] = form.Reference! } };
    }

    /// <summary>Black is written as the gray operator, any other colour as an rgb triple.</summary>
    private static string Ink(Rgb24 c) =>
        c == Rgb24.Black
            ? "0 g"
            : $@"{AppearanceWriter.N(c.R / 255.0)} {AppearanceWriter.N(c.G / 255.0)} {AppearanceWriter.N(c.B / 255.0)} rg";
}
