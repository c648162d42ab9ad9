using System.Text;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Shapes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Pdf;

/// <summary>
/// "Save Flattened Copy…". It reuses the save pipeline: SaveBake first applies the pending marks,
/// then this runs over those bytes. The still-live document is never flattened.
/// Popup annotations are skipped; links are kept unless asked otherwise.
/// </summary>
public static class DocumentFlattener
{
    public const string MenuTitle = "Save Flattened Copy…";
    public const string PanelPrompt = "Save Flattened Copy";
    public const string SavedMessage = "Saved a flattened copy.";
    public const string PrepareFailedMessage = "Could not prepare a flattened copy.";
    public const string SaveFailedMessage = "Could not save the flattened copy.";
    public const string EventName = "flattened_copy_saved";

    public static string FileName(string documentBaseName)
        => documentBaseName + " (flattened).pdf";

    /// <summary>Bake first, flatten second; still-open source stays live.</summary>
    public static byte[] FlattenedCopy(byte[] liveBytes, System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<SaveBakeMark>> pages, FontCatalog catalog, bool keepLinks = true)
    {
        ArgumentNullException.ThrowIfNull(liveBytes);
        // A null page map is treated as no pending marks, so the copy is only flattened.
        var bakedBytes = SaveBake.BakedCopy(liveBytes, pages ?? new Dictionary<int, IReadOnlyList<SaveBakeMark>>());
        // The stream is read-only, and only this opened copy is changed.
        using var openDoc = PdfReader.Open(new MemoryStream(bakedBytes, false), PdfDocumentOpenMode.Modify);
        Flatten(openDoc, catalog, keepLinks);
        using var output = new MemoryStream();
        openDoc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>Flatten a (modifiable) PDFSharp document in place; returns the skip summary.</summary>
    public static FlattenSummary Flatten(PdfDocument doc, FontCatalog catalog, bool keepLinks = true)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(catalog);

        // This runs before any annotation is read or removed below.
        TextBorderSquares.Sync(doc);

        // Annotations missing an /AP stream get default appearances first.
        MarkWriter.DrawMissingAppearances(doc, catalog);
        // Draw each field's /V as vector content BEFORE /AP and annotations are
        // removed: otherwise a field with no /AP flattens to nothing.
        DrawFieldValues(doc, catalog);

        var drawn = 0;
        var removed = 0;
        var keptLinks = 0;

        // Per page, each annotation is drawn into one overlay, then /Annots is rewritten so that
        // only kept links remain.
        for (var pageIndex = 0; pageIndex < doc.PageCount; pageIndex++)
        {
            var page = doc.Pages[pageIndex];
            var annots = PlacedTextReader.Annots(page);
            if (annots is null || annots.Elements.Count == 0) continue;

            var kept = new List<PdfItem>();
            var overlay = new StringBuilder();
            PdfDictionary? shapeXObjects = null;
            foreach (var item in annots.Elements)
            {
                var dict = PlacedTextReader.Resolve(item);
                // An unresolvable entry is dropped from /Annots without being drawn, and it is not
                // counted as removed.
                if (dict is null) continue;                            // unresolvable — left alone (no-dict skip)

                var subtype = dict.Elements.GetName("/Subtype");
                if (subtype == "/Link" && keepLinks) { kept.Add(item); keptLinks++; continue; }

                // Counted as removed before the skips below, so Removed also includes popups,
                // hidden and zero-size annotations.
                removed++;
                var flags = PlacedTextReader.TryNumber(dict.Elements["/F"], out var f) ? (int)f : 0;
                // Bit 2 is Hidden and bit 32 is NoView in the annotation flags; such annotations
                // are removed without being drawn.
                if (subtype == "/Popup" || (flags & (2 | 32)) != 0) continue;   // Popup/Hidden/NoView
                var rect = PlacedTextReader.ReadRect(dict);
                // Only a rect with both width and height not above zero is skipped; a rect that is
                // zero in just one direction is still placed.
                if (rect is null || (rect.Value.Width <= 0 && rect.Value.Height <= 0)) continue;

                var appearance = Normal(dict);
                if (appearance is null)
                {
                    // No /AP: shapes are PDF-native — draw the content, not nothing.
                    if (ShapeReader.IsShape(dict))
                    {
                        shapeXObjects ??= PageContent.OwnXObjects(doc, page);
                        var fs = ShapeReader.FileShapes(page, pageIndex).FirstOrDefault(shape => shape.Dict == dict);
                        if (fs?.Model is { } model) { overlay.Append(ShapeBaker.Draw(doc, shapeXObjects, model)); drawn++; }
                    }
                    continue;
                }
                // The stream must be an indirect object before the page's XObject resource can
                // reference it.
                if (appearance.Reference is null) doc.Internals.AddObject(appearance);
                shapeXObjects ??= PageContent.OwnXObjects(doc, page);
                // A fresh resource name is taken for each appearance, so an existing XObject on
                // the page is not overwritten.
                var xname = PageContent.FreeName(shapeXObjects, "/BravelyFlat");
                shapeXObjects.Elements[xname] = appearance.Reference;
                var m = PlacedTextFlattener.PlacementMatrix(appearance, rect.Value);
                // The invariant format keeps "." as the decimal mark in content-stream numbers; q
                // and Q keep the matrix change local to this one appearance.
                overlay.Append(System.FormattableString.Invariant($"q {m.A:0.#####} {m.B:0.#####} {m.C:0.#####} {m.D:0.#####} {m.Tx:0.#####} {m.Ty:0.#####} cm {xname} Do Q\n"));
                drawn++;
            }

            // The overlay is appended to the page content, so it draws above the existing content.
            PageContent.Append(doc, page, overlay.ToString());
            if (kept.Count == 0)
            {
                page.Elements.Remove("/Annots");
            }
            else
            {
                // Mutate in place (the resolved reference may be an indirect object).
                annots.Elements.Clear();
                foreach (var item in kept) annots.Elements.Add(item);
            }
        }

        var hadForm = doc.Internals.Catalog.Elements.ContainsKey("/AcroForm");
        // The form goes after every page is done; the page loop above still reads widget
        // dictionaries.
        doc.Internals.Catalog.Elements.Remove("/AcroForm");
        return new FlattenSummary(drawn, removed, keptLinks, hadForm);
    }

    internal static PdfDictionary? Normal(PdfDictionary dict) => MarkReader.Normal(dict);

    /// <summary>For each text or choice field widget whose /AP is missing, or when the form asks
    /// for NeedAppearances, regenerates an appearance showing its /V.
    /// Password fields are drawn masked.</summary>
    private static void DrawFieldValues(PdfDocument doc, FontCatalog catalog)
    {
        // Only an explicit true counts; a missing or non-boolean /NeedAppearances is read as
        // false.
        var needAppearances = DetectedFieldReader.AcroForm(doc)?.Elements["/NeedAppearances"] is PdfBoolean needBool && needBool.Value;
        var entries = new List<(PdfDictionary Widget, RectD Rect, TextFieldFormat Format, string Value)>();
        for (var p = 0; p < doc.PageCount; p++)
        {
            var annots = PlacedTextReader.Annots(doc.Pages[p]);
            if (annots is null) continue;
            foreach (var item in annots.Elements)
            {
                var widget = PlacedTextReader.Resolve(item);
                if (widget is null || !DetectedFieldReader.IsWidget(widget)) continue;
                var type = DetectedFieldReader.NameOf(DetectedFieldReader.Inherited(widget, "/FT"));
                if (type is not ("Tx" or "Ch")) continue;              // button/signature widgets: leave
                // When NeedAppearances is set, an existing /AP is replaced as well, so the drawing
                // shows /V.
                if (Normal(widget) is not null && !needAppearances) continue;   // appearance already exists
                var rect = PlacedTextReader.ReadRect(widget);
                if (rect is null) continue;
                var format = DetectedFieldReader.ReadFormat(widget, doc);
                var v = DetectedFieldReader.Inherited(widget, "/V");
                var value = DetectedFieldReader.TextValue(v);
                // A choice field with several selections has an array for /V; only the first
                // element is shown.
                if (value is null && v is PdfArray arr && arr.Elements is { Count: > 0 } ae)
                    value = DetectedFieldReader.TextValue(arr.Elements[0]);   // multi-select Ch: first string
                value ??= "";
                // Masking keeps the length: five characters become five bullets.
                if (type == "Tx" && format.IsPassword) value = new string('•', value.Length);   // never print secrets
                entries.Add((widget, rect.Value, format, value));
            }
        }
        DetectedFieldWriter.WriteAppearances(doc, entries, catalog);
    }
}

/// <summary>Counts returned by DocumentFlattener.Flatten.</summary>
public sealed record FlattenSummary(int Drawn, int Removed, int LinksKept, bool FormRemoved);
