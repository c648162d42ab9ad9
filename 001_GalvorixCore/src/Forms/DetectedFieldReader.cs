using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Forms;

/// <summary>
/// Reads the app's AcroForm detection markers back out of a loaded PDF, together with every
/// other widget on the pages, so the editor can show the whole form and edit the detected fields.
/// </summary>
/// <remarks>
/// <para>Marker: a widget carries the inert key <c>/BravelyDetectedField</c>. A marker that is
/// a null object, or a reference that resolves to one, counts as absent.</para>
/// </remarks>
public static class DetectedFieldReader
{
    /// <summary>The inert report marker key.</summary>
    public const string MarkerKey = "/BravelyDetectedField";

    /// <summary>
    /// The detected text fields of <paramref name="doc"/>, in document order, with
    /// deterministic ids. Empty for a field-free PDF.
    /// </summary>
    public static IReadOnlyList<DetectedField> Read(PdfDocument doc)
    {
        var all = FileWidgets(doc);
        var fields = new List<DetectedField>();
        foreach (FileWidget w in all.Where(w => w.IsDetected))
        {
            fields.Add(ToModel(w, doc));
        }
        return fields;
    }

    /// <summary>
    /// Every widget on every page — detected fields AND the other widget types. This is the
    /// editor's base form model: checkboxes, dropdowns and signatures stay round-trip content that
    /// is shown but never offered as text fields. Detected fields are a strict subset, since
    /// <see cref="Read"/> and this walk agree on what is "detected" (same marker).
    /// </summary>
    public static IReadOnlyList<FormWidget> ReadWidgets(PdfDocument doc)
    {
        return FileWidgets(doc).Select(w => ToWidget(w, doc)).ToList();
    }

    /// <summary>
    /// Whether an annotation is a detected field: subtype <c>Widget</c>, carrying the marker.
    /// </summary>
    public static bool IsDetectedWidget(PdfDictionary annot)
        => IsWidget(annot) && HasMarker(annot);

    /// <summary>Whether an annotation is a widget annotation at all.</summary>
    public static bool IsWidget(PdfDictionary annot)
        => NameOf(annot.Elements["/Subtype"]) == "Widget";

    internal static bool HasMarker(PdfDictionary d)
    {
        PdfItem? marker = d.Elements[MarkerKey];
        // Both the direct null item and the null object count as absent, so a cleared marker
        // cancels detection.
        if (marker is null or PdfNull or PdfNullObject) return false;
        // An indirect marker that resolves to null (a stale reference) is no marker.
        if (marker is PdfReference r && r.Value is PdfNullObject) return false;
        return true;
    }

    /// <summary>
    /// All widget annotations in page order with their AcroForm hierarchy names. Detected state:
    /// widgets that carry the marker. Every other widget is returned too — checkboxes, choices,
    /// signatures — detected=False, so the editor's base form model is the whole truth while its
    /// editable surface stays the detected fields only.
    /// </summary>
    internal static List<FileWidget> FileWidgets(PdfDocument doc)
    {
        var all = new List<FileWidget>();
        for (int pi = 0; pi < doc.PageCount; pi++)
        {
            PdfArray? annots = PlacedTextReader.Annots(doc.Pages[pi]);
            if (annots is null) continue;
            for (int ai = 0; ai < annots.Elements.Count; ai++)
            {
                PdfItem item = annots.Elements[ai];
                var dict = PlacedTextReader.Resolve(item);
                // Non-widget annotations such as links or notes are skipped, but their positions
                // still advance ai, so AnnotIndex matches the index in /Annots.
                if (dict is null || !IsWidget(dict)) continue;
                all.Add(new FileWidget
                {
                    PageIndex = pi,
                    Dict = dict,
                    AnnotsItem = item,
                    AnnotIndex = ai,
                    IsDetected = HasMarker(dict),
                    FullName = FullName(dict),
                });
            }
        }
        // Ids are assigned only across detected widgets, so adding or removing an undetected
        // widget never shifts a detected field's id.
        AssignIds(all.Where(w => w.IsDetected));
        return all;
    }

    internal static void AssignIds(IEnumerable<FileWidget> detected)
    {
        var counters = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (FileWidget w in detected)
        {
            // A missing key leaves occurrence at 0, so the first widget with a given name gets
            // occurrence 1, the second 2, and so on in page order.
            counters.TryGetValue(w.FullName, out int occurrence);
            counters[w.FullName] = ++occurrence;
            // Same-named widgets, for instance the kids of one field, stay distinct by occurrence
            // number while remaining stable across re-reads.
            w.Id = DetectedField.Ids.For(w.FullName, occurrence);
        }
    }

    internal static DetectedField ToModel(FileWidget w, PdfDocument doc)
    {
        return new DetectedField
        {
            PageIndex = w.PageIndex,
            Id = w.Id,
            Name = w.FullName,
            Rect = PlacedTextReader.ReadRect(w.Dict) ?? new RectD(0, 0, 0, 0),
            // A missing /V reads as empty.
            Value = TextValue(Inherited(w.Dict, "/V")) ?? "",
            Format = ReadFormat(w.Dict, doc),
        };
    }

    /// <summary>Any widget, any field type. The text editor consumes the detected subset.</summary>
    private static FormWidget ToWidget(FileWidget w, PdfDocument doc)
    {
        string ft = NameOf(Inherited(w.Dict, "/FT")) ?? "";
        // Text carries its value string directly; other field types (buttons, choices) get a
        // best-effort name so the widget is still visible round-trip content.
        string value = ft switch
        {
            "Tx" => TextValue(Inherited(w.Dict, "/V")) ?? "",
            _ => TextValue(Inherited(w.Dict, "/V")) ?? NameOf(Inherited(w.Dict, "/V")) ?? "",
        };
        return new FormWidget
        {
            PageIndex = w.PageIndex,
            AnnotIndex = w.AnnotIndex,
            Rect = PlacedTextReader.ReadRect(w.Dict) ?? new RectD(0, 0, 0, 0),
            IsDetected = w.IsDetected,
            DetectedFieldId = w.Id,
            FullName = w.FullName,
            FieldType = ft,
            Value = value,
            Format = ReadFormat(w.Dict, doc),
            Background = Background(w.Dict),
        };
    }

    /// <summary>Authorable form style; also the editor's pre-selection for a newly drawn field.</summary>
    internal static TextFieldFormat ReadFormat(PdfDictionary widget, PdfDocument doc)
    {
        PdfDictionary? acro = AcroForm(doc);
        // Effective, inheritance-resolved, with the AcroForm DA as final fallback.
        PdfItem? da = Inherited(widget, "/DA") ?? acro?.Elements["/DA"];
        DefaultAppearance? appearance = DefaultAppearance.Read(da);
        // An empty font name in /DA counts as no font, so no /DR lookup is made for it.
        string? resource = string.IsNullOrEmpty(appearance?.FontName) ? null : appearance.FontName;
        // When /DR has no entry for the resource, the resource name itself stands in as the base
        // font.
        string? baseFont = resource is null ? null : (BaseFontFor(resource, widget, acro) ?? resource);

        // A missing or non-numeric /Ff reads as 0, meaning no flags set.
        int ff = PlacedTextReader.TryNumber(Inherited(widget, "/Ff"), out double flags) ? (int)flags : 0;
        // /Q falls back to the AcroForm root like /DA; when neither has it, the value is 0.
        PdfItem? quadItem = Inherited(widget, "/Q") ?? acro?.Elements["/Q"];
        int quad = PlacedTextReader.TryNumber(quadItem, out double q) ? (int)q : 0;
        // Zero or negative /MaxLen is treated as no limit.
        int? maxLen = PlacedTextReader.TryNumber(Inherited(widget, "/MaxLen"), out double m) && m > 0
            ? (int)m : null;

        return new TextFieldFormat
        {
            FontResource = resource,
            BaseFont = baseFont,
            FontSize = appearance?.FontSize is { } s && double.IsFinite(s) && s > 0 ? s : 0,
            HasDefaultAppearance = appearance?.FontName != null || appearance?.FontSize is not null,
            Ink = appearance?.Color ?? Color.Rgb24.Black,
            Quadding = quad,
            Flags = ff,
            MaxLength = maxLen,
        };
    }

    /// <summary>
    /// The widget's <c>/BaseFont</c>: looked up in the inherited <c>/DR</c> of the widget, then in
    /// the AcroForm's <c>/DR</c>. Subset prefixes ("ABCDEF+Name") are stripped.
    /// </summary>
    private static string? BaseFontFor(string resource, PdfDictionary widget, PdfDictionary? acroForm)
    {
        PdfDictionary?[] sources =
        [
            // Inherited /DR first, then the AcroForm root.
            Dict(Inherited(widget, "/DR")),
            Dict(acroForm?.Elements["/DR"]),
        ];
        foreach (PdfDictionary? resources in sources)
        {
            // Both the /Font dictionary and the entry inside it may be indirect, so each level is
            // resolved.
            PdfDictionary? fonts = Dict(Dict(resources?.Elements["/Font"])?.Elements["/" + resource]);
            string? bf = NameOf(fonts?.Elements["/BaseFont"]);
            if (!string.IsNullOrEmpty(bf)) return StripSubsetTag(bf);
        }
        return null;
    }

    /// <summary>Strips a PDF subset tag (six uppercase letters, '+', name) → name.</summary>
    public static string StripSubsetTag(string name)
    {
        if (name.Length > 7 && name[6] == '+'
            && name.Take(6).All(c => c is >= 'A' and <= 'Z'))
        {
            return name[7..];
        }
        // A name of exactly seven characters ("ABCDEF+") is kept whole, because stripping it would
        // leave an empty font name.
        return name;
    }

    private static Color.Rgb24? Background(PdfDictionary widget)
    {
        PdfDictionary? mk = Dict(widget.Elements["/MK"]);
        PdfItem? bg = mk?.Elements["/BG"];
        // A /BG given as an indirect reference is resolved one level to its array.
        if (bg is not PdfArray) bg = (bg as PdfReference)?.Value as PdfArray;
        PdfArray? a = bg as PdfArray;
        if (a is null || a.Elements.Count == 0) return null;

        var n = new double[a.Elements.Count];
        for (int i = 0; i < n.Length; i++)
        {
            // One non-numeric component makes the whole /BG unreadable; partial colours are never
            // built.
            if (!PlacedTextReader.TryNumber(a.Elements[i], out n[i])) return null;
        }
        // Component counts other than 1, 3 or 4 yield no background rather than a guessed colour.
        return n.Length switch
        {
            1 => new Color.Rgb24(UnitToByte(n[0]), UnitToByte(n[0]), UnitToByte(n[0])),
            3 => new Color.Rgb24(UnitToByte(n[0]), UnitToByte(n[1]), UnitToByte(n[2])),
            4 => new Color.Rgb24(UnitToByte((1 - n[0]) * (1 - n[3])), UnitToByte((1 - n[1]) * (1 - n[3])),
                UnitToByte((1 - n[2]) * (1 - n[3]))),
            _ => null,
        };
    }

    internal static PdfDictionary? AcroForm(PdfDocument doc)
        => Dict(doc.Internals.Catalog.Elements["/AcroForm"]);

    internal static PdfDictionary? Dict(PdfItem? item)
        => item as PdfDictionary ?? (item as PdfReference)?.Value as PdfDictionary;

    /// <summary>
    /// Field-inheritance walk: the nearest dictionary in the parent chain that carries
    /// <paramref name="key"/>, or null. Depth-guarded.
    /// </summary>
    internal static PdfItem? Inherited(PdfDictionary field, string key)
    {
        PdfDictionary? node = field;
        // The depth cap of 32 ends the walk on a /Parent cycle instead of looping forever.
        for (int depth = 0; node is not null && depth < 32; depth++)
        {
            PdfItem? v = node.Elements[key];
            // An explicit null value does not stop inheritance; the walk continues to the parent
            // as if the key were absent.
            if (v is not null and not PdfNull) return v;
            node = Dict(node.Elements["/Parent"]);
        }
        return null;
    }

    /// <summary>The fully qualified field name: ancestor /T values joined with '.'.</summary>
    internal static string FullName(PdfDictionary field)
    {
        var parts = new List<string>();
        PdfDictionary? node = field;
        // Same cap as the inheritance walk, so a cyclic /Parent chain yields a truncated name
        // rather than a hang.
        for (int depth = 0; node is not null && depth < 32; depth++)
        {
            string? t = PdfTextString.Read(node.Elements["/T"]);
            // Nodes without /T, such as a widget that is only a kid, add no segment, so no empty
            // parts appear between the dots.
            if (t is not null) parts.Add(t);
            node = Dict(node.Elements["/Parent"]);
        }
        // The walk collects leaf-first; reversing gives root-first order, e.g.
        // "form.address.city".
        parts.Reverse();
        return string.Join(".", parts);
    }

    /// <summary>A name item, a (reference to a) name object, with any leading '/' stripped.</summary>
    internal static string? NameOf(PdfItem? item) => item switch
    {
        PdfName n => n.Value.TrimStart('/'),
        PdfNameObject o => o.Value.TrimStart('/'),
        PdfReference r when r.Value is PdfNameObject o => o.Value.TrimStart('/'),
        _ => null,
    };

    /// <summary>
    /// Decodes a PDF text-string item to a .NET string; a referenced stream is decoded from its
    /// unfiltered bytes.
    /// </summary>
    internal static string? TextValue(PdfItem? item)
    {
        if (PdfTextString.Read(item) is { } direct) return direct;
        if (item is PdfReference { Value: PdfDictionary d } && d.Stream is not null)
        {
            byte[] raw;
            // If the decoded value cannot be read, the raw stream bytes are used instead so a
            // value is still returned.
            try { raw = d.Stream.UnfilteredValue; }
            catch { raw = d.Stream.Value; }
            return PdfTextString.Decode(raw);
        }
        return null;
    }

    /// <summary>
    /// Clamps to [0, 1] first so out-of-range components saturate instead of wrapping in the byte
    /// cast; 0.5 → 127.5 → 128 by rounding away from zero.
    /// </summary>
    internal static byte UnitToByte(double x)
        => (byte)Math.Round(Math.Clamp(x, 0, 1) * 255, MidpointRounding.AwayFromZero);
}

/// <summary>Counts for the save report: what a detected-field write touched.</summary>
public sealed record DetectedFieldWriteSummary(
    int Untouched, int Rewritten, int Created, int Removed, bool FormListChanged);
