using System.Linq;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Forms;

/// <summary>PDF repairs that keep the document's widget list coherent.</summary>
public static class FormList
{
    /// <summary>
    /// Brings the AcroForm's <c>/Fields</c> array back in step with the detected
    /// widgets on the pages. A document with detected widgets and no form grows a
    /// catalog <c>/AcroForm</c>; a form without a <c>/Fields</c> list gets one; an
    /// existing list drops detected widgets that are no longer on a page and gains
    /// the ones that are missing from it.
    /// </summary>
    /// <returns>True when the document changed.</returns>
    public static bool Repair(PdfDocument doc)
    {
        // Strays are detected widgets with no /Parent; each one has to appear in /Fields on its
        // own, since no parent field lists it.
        System.Collections.Generic.List<PdfDictionary> unindexed = DetectedFieldReader.FileWidgets(doc)
            .Where(w => w.IsDetected && w.Dict.Elements["/Parent"] == null)
            .Select(w => w.Dict).ToList();
        // Compared by reference, so a listed entry counts as still on a page only when it resolves
        // to the very same dictionary object.
        System.Collections.Generic.HashSet<PdfDictionary> replaces = new(unindexed, System.Collections.Generic.ReferenceEqualityComparer.Instance);

        var catalog = doc.Internals.Catalog;
        var acro = DetectedFieldReader.Dict(catalog.Elements["/AcroForm"]);

        if (acro == null)
        {
            // No usable form dictionary. An /AcroForm entry that exists but is
            // not a dictionary is left alone; a missing one is only created when
            // there are strays to index.
            if (catalog.Elements["/AcroForm"] != null || unindexed.Count == 0)
                return false;

            var fresh = new PdfDictionary(doc);
            fresh.Elements["/Fields"] = new PdfArray(doc, unindexed.Select(d => (PdfItem)d.Reference).ToArray());
            // Size 0 in the default appearance leaves the text size to the viewer; the /Helvetica
            // it names is supplied in /DR just below.
            fresh.Elements["/DA"] = PdfTextString.Create("/Helvetica 0 Tf 0 g");
            var defaultResources = new PdfDictionary(doc);
            var fonts = new PdfDictionary(doc);
            fonts.Elements["/Helvetica"] = HelveticaFont(doc);
            defaultResources.Elements["/Font"] = fonts;
            fresh.Elements["/DR"] = defaultResources;
            catalog.Elements["/AcroForm"] = fresh;
            return true;
        }

        var fieldsItem = acro.Elements["/Fields"];
        // /Fields may be a direct array or an indirect reference to one; both are read the same
        // way.
        var arr = (fieldsItem as PdfArray) ?? (fieldsItem as PdfReference)?.Value as PdfArray;
        if (arr == null)
        {
            // A missing /Fields list is filled with the strays; an entry that is
            // present but not an array is never replaced.
            if (fieldsItem != null || unindexed.Count == 0)
                return false;

            acro.Elements["/Fields"] = new PdfArray(doc, unindexed.Select(d => (PdfItem)d.Reference).ToArray());
            AddHelvetica(doc, acro);
            return true;
        }

        var items = arr.Elements.ToList();
        // A detected widget without a /Parent stands as its own field.
        bool isStampField(PdfDictionary d) => DetectedFieldReader.IsDetectedWidget(d)
            && d.Elements["/Parent"] == null;
        // A listed detected widget may need dropping even when there are no strays, so the early
        // return also needs this list to hold none.
        bool alreadyListed = items.Select(i => PlacedTextReader.Resolve(i)).Any(t => t != null && isStampField(t));
        if (unindexed.Count == 0 && !alreadyListed) return false;

        var merged = new System.Collections.Generic.List<PdfItem>();
        // Identity is the resolved dictionary, so a widget listed twice is
        // indexed once.
        var seen = new System.Collections.Generic.HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        foreach (var item in items)
        {
            PdfDictionary? annot = PlacedTextReader.Resolve(item);
            // Entries that don't resolve to a dictionary are keyed by the raw item, so they are
            // kept rather than merged.
            var key = (PdfItem?)annot ?? item;
            if (!seen.Add(key)) continue;   // second reference to the same widget
            // A listed detected widget stays only while it is still on a page;
            // every other entry stays as it is.
            if (annot == null || !isStampField(annot) || replaces.Contains(annot))
                merged.Add(item);
        }
        // Tracks whether a new widget went in, since only then can a font reference be needed.
        bool appended = false;
        foreach (var stray in unindexed)
            if (seen.Add(stray)) { merged.Add(stray.Reference); appended = true; }

        // Pure reordering never happens, so an element-wise identity match means nothing was
        // dropped or added and the document stays untouched.
        if (merged.Count == items.Count
            && merged.Zip(items).All(t => t.First == t.Second))
            return false;

        // Keep the original /Fields array object and rewrite its contents.
        arr.Elements.Clear();
        // Rewriting in place keeps any indirect reference to this array valid.
        foreach (var m in merged) arr.Elements.Add(m);
        if (appended) AddHelvetica(doc, acro);
        return true;
    }

    /// <summary>
    /// Adds a WinAnsi Helvetica to the form's <c>/DR</c> fonts when none is
    /// there, creating <c>/DR</c> and its <c>/Font</c> dictionary if missing,
    /// and never touching a <c>/Helvetica</c> that is already there.
    /// </summary>
    private static void AddHelvetica(PdfDocument doc, PdfDictionary acro)
    {
        var drItem = acro.Elements["/DR"];
        var dr = DetectedFieldReader.Dict(drItem);
        if (dr == null)
        {
            // A /DR that is present but not a dictionary can't be written
            // into, and replacing it would lose whatever it held.
            if (drItem != null) return;
            dr = new PdfDictionary(doc);
            acro.Elements["/DR"] = dr;
        }
        var fontsItem = dr.Elements["/Font"];
        var fonts = DetectedFieldReader.Dict(fontsItem);
        if (fonts == null)
        {
            // A /Font entry that is not a dictionary is kept as it is, for the same reason as /DR.
            if (fontsItem != null) return;
            fonts = new PdfDictionary(doc);
            dr.Elements["/Font"] = fonts;
        }
        if (!fonts.Elements.ContainsKey("/Helvetica"))
            fonts.Elements["/Helvetica"] = HelveticaFont(doc);
    }

    /// <summary>
    /// The font is added as an indirect object and returned as a reference, so /DR points to it
    /// rather than embedding it.
    /// </summary>
    private static PdfReference HelveticaFont(PdfDocument doc)
    {
        var font = new PdfDictionary(doc);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        doc.Internals.AddObject(font);
        return font.Reference;
    }

    /// <summary>The /T of each entry in the document's /Fields list.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Names(PdfDocument doc)
    {
        // Returns an empty list when there is no form or /Fields is not an array; an entry without
        // /T gives an empty string, so positions line up with the resolved dictionary entries.
        var fieldsItem = DetectedFieldReader.AcroForm(doc)?.Elements["/Fields"];
        var arr = (fieldsItem as PdfArray) ?? (fieldsItem as PdfReference)?.Value as PdfArray;
        return arr == null ? [] : arr.Elements.Select(i => PlacedTextReader.Resolve(i)).OfType<PdfDictionary>()
            .Select(d => PdfTextString.Read(d.Elements["/T"]) ?? "")
            .ToList();
    }
}
