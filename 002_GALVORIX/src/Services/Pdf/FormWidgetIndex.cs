using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>A page's <em>field</em> widgets — the annotations a click can land in — reduced to the value
/// a value model needs: where it is, what it is called, what kind, and how it is drawn off.</summary>
/// <param name="PageIndex">Zero-based page.</param>
/// <param name="Rect">Widget rectangle, normalised, in PDF user space (origin bottom-left).</param>
/// <param name="FieldName">The fully-qualified field name — the merged <c>/T</c> chain <c>parent.kid</c>.</param>
/// <param name="Kind">What the field is — check box, radio group, choice, list, text.</param>
/// <param name="OnState">For a radio or a check box, the appearance state that means <em>selected</em> —
/// the <c>/N</c> key that isn't <c>Off</c>. <c>null</c> for a text field, or when there is no <c>/N</c>.</param>
/// <param name="ReadOnly">Bit 1 of the merged <c>/Ff</c>.</param>
public sealed record FormWidgetSpot(int PageIndex, RectD Rect, string FieldName, FormFieldKind Kind,
                                    string? OnState, bool ReadOnly, bool IsComb = false, bool IsPassword = false,
                                    int? MaxLength = null);

/// <summary>The page's own <em>form fields</em> — the widgets whose annotation is a <c>/Widget</c> under a
/// named field — as clickable spots. A document that cannot be read yields no spots.</summary>
public static class PdfFormWidgets
{
    private const int FfReadOnly = 1 << 0;
    private const int FfPassword = 1 << 13;
    private const int FfRadio = 1 << 15;
    private const int FfPushButton = 1 << 16;
    private const int FfCombo = 1 << 17;
    private const int FfComb = 1 << 24;

    /// <summary>Every clickable widget of a document, by page index; only pages that have any.</summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<FormWidgetSpot>> Read(byte[] bytes)
    {
        Dictionary<int, IReadOnlyList<FormWidgetSpot>> spots = [];
        try
        {
            using MemoryStream stream = new(bytes, writable: false);
            using PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);

            for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                List<FormWidgetSpot> found = [];
                PdfArray? annotations = ArrayOf(((PdfDictionary)document.Pages[pageIndex]).Elements["/Annots"]);
                if (annotations is not null)
                {
                    foreach (PdfItem item in annotations.Elements)
                    {
                        PdfDictionary? annotation = Resolve(item);
                        FormWidgetSpot? spot = annotation is null ? null : Spot(annotation, pageIndex);
                        if (spot is not null)
                            found.Add(spot);
                    }
                }
                // Pages without widgets get no entry, which keeps the map to pages that have at
                // least one spot.
                if (found.Count > 0)
                    spots[pageIndex] = found;
            }
        }
        catch (Exception ex)
        {
            // Any failure while opening or walking the document is logged, not thrown. Pages
            // already collected stay in the result, so a partly read document returns the spots of
            // its earlier pages.
            DiagnosticLogBuffer.Shared.Warn("fields", "Reading the form's widgets failed; a click on the page leaves them as they are.", ex);
        }
        return spots;
    }

    private static FormWidgetSpot? Spot(PdfDictionary widget, int pageIndex)
    {
        if ((widget.Elements["/Subtype"] as PdfName)?.Value != "/Widget")
            return null;
        // Widgets that DetectedFieldReader recognises are handled elsewhere, so they are left out
        // here and not reported twice.
        if (DetectedFieldReader.IsDetectedWidget(widget))
            return null;

        if (RectOf(widget) is not { } rect)
            return null;
        string fieldName = QualifiedName(widget);
        // A widget with no /T anywhere in its chain has no name to key a value by, so it is
        // skipped.
        if (fieldName.Length == 0)
            return null;

        // /Ff may sit on an ancestor field rather than the widget, so it is read through the
        // parent chain. A missing or non-numeric entry counts as no flags set.
        int flags = PlacedTextReader.TryNumber(Inherited(widget, "/Ff"), out double flagValue) ? (int)flagValue : 0;
        bool readOnly = (flags & FfReadOnly) != 0;

        // /FT is inherited, so a kid widget takes its type from its parent field. An unknown or
        // missing type yields no spot.
        switch ((Inherited(widget, "/FT") as PdfName)?.Value)
        {
            case "/Btn":
                // Push buttons have no value to toggle, so they give no spot. The radio bit only
                // matters once the push-button bit is clear.
                if ((flags & FfPushButton) != 0)
                    return null;
                return new FormWidgetSpot(pageIndex, rect, fieldName,
                    (flags & FfRadio) != 0 ? FormFieldKind.Radio : FormFieldKind.CheckBox, OnState(widget), readOnly);
            case "/Ch":
                if ((flags & FfCombo) != 0)
                    return new FormWidgetSpot(pageIndex, rect, fieldName, FormFieldKind.Combo, null, readOnly);
                return new FormWidgetSpot(pageIndex, rect, fieldName, FormFieldKind.List, null, readOnly);
            case "/Tx":
                return new FormWidgetSpot(pageIndex, rect, fieldName, FormFieldKind.Text, null, readOnly,
                    IsComb: (flags & FfComb) != 0, IsPassword: (flags & FfPassword) != 0, MaxLength: MaxLenOf(widget));
            default:
                return null;
        }
    }

    /// <summary>The merged <c>/MaxLen</c> when it is a usable character limit — a number from one up to
    /// the integer range, whole part taken; <c>null</c> for an absent, non-numeric, or out-of-range entry.</summary>
    private static int? MaxLenOf(PdfDictionary widget)
    {
        // The negated comparisons also turn away NaN, which fails every comparison. A limit of 0
        // or below gives null, so it counts as no limit rather than as a field that takes no
        // characters.
        if (!PlacedTextReader.TryNumber(Inherited(widget, "/MaxLen"), out double maxLength)
            || !(maxLength >= 1d) || !(maxLength <= int.MaxValue))
            return null;
        // The cast drops any fraction, so a /MaxLen of 5.9 gives 5.
        return (int)maxLength;
    }

    /// <summary>The non-<c>Off</c> key of a widget's normal-appearance dictionary — the state its
    /// appearance stream draws when the control is on.</summary>
    private static string? OnState(PdfDictionary widget)
    {
        PdfDictionary? appearance = Resolve(widget.Elements["/AP"]);
        PdfDictionary? normal = appearance is null ? null : Resolve(appearance.Elements["/N"]);
        if (normal is null)
            return null;
        foreach (string key in normal.Elements.Keys)
        {
            // Takes the first key that is not /Off in dictionary order; a widget whose /N holds
            // more than one non-Off state yields only one of them.
            if (key != "/Off")
                return key.TrimStart('/');
        }
        return null;
    }

    /// <summary>The dictionary an <c>/AP</c> value names, whether it is inline or an indirect reference.</summary>
    private static PdfDictionary? Resolve(PdfItem? item)
    {
        if (item is PdfReference reference)
            return reference.Value as PdfDictionary;
        return item as PdfDictionary;
    }

    /// <summary>The array an item names, whether inline or an indirect reference — the same one-read
    /// resolution <see cref="Resolve(PdfItem?)"/> applies to a dictionary.</summary>
    private static PdfArray? ArrayOf(PdfItem? item)
    {
        if (item is PdfReference reference)
            return reference.Value as PdfArray;
        return item as PdfArray;
    }

    /// <summary>A key looked up the way a field's attributes are inherited: the widget first, then each
    /// <c>/Parent</c> up the chain, by one resolved <c>PdfItem</c> read (a reference resolved once).</summary>
    private static PdfItem? Inherited(PdfDictionary widget, string key)
    {
        PdfDictionary? node = widget;
        // Walks at most 32 levels up the /Parent chain, so a cyclic or very deep parent chain ends
        // the search instead of looping forever; past that depth the key reads as absent.
        for (int guard = 0; node is not null && guard < 32; node = Resolve(node.Elements["/Parent"]), guard++)
        {
            if (node.Elements.ContainsKey(key))
            {
                PdfItem item = node.Elements[key];
                return item is PdfReference reference ? reference.Value : item;
            }
        }
        return null;
    }

    /// <summary>The merged field name: every <c>/T</c> from the root down, joined with a dot. A field with
    /// no <c>/T</c> of its own contributes nothing, which is how a radio group's kids read as one name.</summary>
    private static string QualifiedName(PdfDictionary widget)
    {
        List<string> parts = [];
        PdfDictionary? node = widget;
        // Same 32-level bound as Inherited; a name whose root lies deeper than that loses its
        // outer parts.
        for (int guard = 0; node is not null && guard < 32; node = Resolve(node.Elements["/Parent"]), guard++)
        {
            string? part = PdfTextString.Read(node.Elements["/T"]);
            // Inserting at the front turns the leaf-to-root walk into root-first order, so a kid
            // "b" under a parent "a" reads as "a.b".
            if (!string.IsNullOrEmpty(part))
                parts.Insert(0, part);
        }
        return string.Join(".", parts);
    }

    /// <summary>The widget's <c>/Rect</c> as a normalised box; <c>null</c> where the array does not start
    /// with four numbers or the box is empty.</summary>
    private static RectD? RectOf(PdfDictionary widget)
    {
        PdfArray? array = ArrayOf(widget.Elements["/Rect"]);
        if (array?.Elements is null || array.Elements.Count < 4)
            return null;
        double[] edges = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (!PlacedTextReader.TryNumber(array.Elements[i], out edges[i]))
                return null;
        }
        // A /Rect may name any two opposite corners. Taking the min and max of each axis means
        // [100 50 20 10] becomes left 20, bottom 10, right 100, top 50.
        RectD rect = RectD.FromEdges(Math.Min(edges[0], edges[2]), Math.Min(edges[1], edges[3]),
                                     Math.Max(edges[0], edges[2]), Math.Max(edges[1], edges[3]));
        // The negated form also rejects NaN sizes, and it drops zero-width or zero-height boxes
        // that no click could land in.
        if (!(rect.Width > 0d) || !(rect.Height > 0d))
            return null;
        return rect;
    }
}
