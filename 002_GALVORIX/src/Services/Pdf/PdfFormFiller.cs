using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Read and write the values of a document's AcroForm (interactive form, fillable) fields with PDFsharp:
/// text boxes, checkboxes, combo boxes, list boxes and radio-button groups.
///
/// A fillable form stores its own fields - their names, their current values and a definition of how each
/// looks - as data in the PDF, so filling one in is just setting those values.
///
/// The one wrinkle: a newly set text value does not draw itself until a viewer generates a fresh
/// appearance. So alongside each such value we draw the widget's own visual (its <c>/AP</c> appearance
/// stream), using the font size, colour and alignment the field's default-appearance string and quadding
/// ask for, and clear the form-wide <c>/NeedAppearances</c> flag when every one of those widgets got one.
///
/// PDFsharp exposes no <c>Widgets</c> collection on an acroform field; a field gets its visuals from its
/// <c>/Kids</c> widget dictionaries, falling back to the field dictionary itself when that dictionary is
/// also its own widget (a single-widget field).
///
/// Not supported, deliberately: push buttons (no value - they only trigger scripts) and signature fields
/// (a signature is not a value to type). Those are reported as unsupported and the rest of the form is
/// still filled.
/// </summary>
internal static class PdfFormFiller
{
    /// <summary>
    /// The document's form fields with their current values, in form order - empty when the file cannot be
    /// opened for reading or has no AcroForm (an unreadable file simply has none that we can see).
    /// </summary>
    public static IReadOnlyList<FormFieldInfo> ReadFields(string path)
    {
        try
        {
            // Import mode is enough here because nothing is saved; the document is disposed as
            // soon as the fields have been read.
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return ReadFields(document);
        }
        catch
        {
            return [];
        }
    }

    /// <inheritdoc cref="ReadFields(string)"/>
    public static IReadOnlyList<FormFieldInfo> ReadFields(PdfDocument document)
    {
        PdfAcroForm? form = document.AcroForm;
        if (form == null)
            return [];

        var fields = new List<FormFieldInfo>();
        // Ordinal comparison, because PDF field names are case-sensitive and "Name" and "name" are
        // different fields.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The fully qualified names of every field come first; the top-level names are the fallback for a
        // form where those cannot be read.
        List<string> names = SafeDescendantNames(form);
        if (names.Count == 0)
            names = SafeTopLevelNames(form);

        foreach (string name in names)
        {
            // Duplicate names are dropped so each field is listed once, even when both the list
            // and its fallback could name it twice.
            if (string.IsNullOrEmpty(name) || !seen.Add(name))
                continue;

            PdfAcroField? field = TryGetField(form, name);
            if (field == null)
                continue;

            // Describe returns null only if a future case chooses to; today every field produces
            // an entry, with unsupported kinds reported as read-only.
            FormFieldInfo? info = Describe(name, field);
            if (info != null)
                fields.Add(info);
        }

        return fields;
    }

    /// <summary>
    /// Whether the document carries a signature field that already has a signature value — a /Sig field
    /// whose /V is a signature dictionary, or a kid of one (a signature usually sits on the widget
    /// annotation one level down). Such a form must not be filled even though the fields are still
    /// "editable": the new values would change the document and break the signature over it. Unreadable
    /// files report no signature.
    /// </summary>
    public static bool HasExistingSignature(string path)
    {
        try
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return HasExistingSignature(document);
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc cref="HasExistingSignature(string)"/>
    public static bool HasExistingSignature(PdfDocument document)
    {
        PdfAcroForm? form = document.AcroForm;
        if (form == null)
            return false;
        try
        {
            // Only the root /Fields array is walked here; nested fields are reached through the
            // recursive /Kids search in DictHasPopulatedSig.
            PdfArray? allFields = form.Elements.GetArray("/Fields");
            if (allFields == null)
                return false;
            for (int i = 0; i < allFields.Elements.Count; i++)
            {
                PdfDictionary? field = ResolveDictionary(allFields.Elements[i]);
                if (field != null && DictHasPopulatedSig(field))
                    return true;
            }
        }
        catch
        {
            // Unreadable structure: report nothing rather than block the fill entirely.
        }
        return false;
    }

    private static bool DictHasPopulatedSig(PdfDictionary dict, int depth = 0)
    {
        // The depth cap of 32 stops a /Kids cycle (a kid that refers back to an ancestor) from
        // recursing forever.
        if (depth > 32)
            return false;
        try
        {
            // The /FT test is made on each dictionary by itself, so a kid that repeats /FT /Sig is
            // recognised even when its parent has no /V.
            if (string.Equals(dict.Elements.GetName("/FT"), "/Sig", StringComparison.Ordinal)
                && dict.Elements.ContainsKey("/V"))
            {
                var value = dict.Elements["/V"];
                // A signature dictionary (possibly reached through an indirect reference) is the
                // signed state; a null /V is the unsigned placeholder state.
                if (value is PdfReference || value is PdfDictionary)
                    return true;
                // Any other non-null value, a string for example, is also counted as signed, so
                // filling stays blocked whenever there is doubt.
                if (value != null && value is not PdfNull)
                    return true;
            }
        }
        catch
        {
        }
        // Signature widgets are usually kids of their field and a kid can carry its own subtree, so look
        // through /Kids recursively (depth capped against malformed cyclic structures).
        PdfArray? kids = dict.Elements.GetArray("/Kids");
        if (kids != null)
            for (int k = 0; k < kids.Elements.Count; k++)
            {
                PdfDictionary? kid = ResolveDictionary(kids.Elements[k]);
                if (kid != null && DictHasPopulatedSig(kid, depth + 1))
                    return true;
            }
        return false;
    }

    /// <summary>Whether the document holds at least one field this tool can fill in.</summary>
    public static bool HasFillableFields(string path)
    {
        foreach (FormFieldInfo field in ReadFields(path))
            if (field.Kind != FormFieldKind.Unsupported)
                return true;
        return false;
    }

    /// <summary>
    /// Sets each named field's value on an already-open document. Edits that match no settable field are
    /// skipped; a field that turns out read-only is left exactly as it was on disk.
    /// </summary>
    public static void ApplyFieldEdits(PdfDocument document, IReadOnlyList<FormFieldEdit> edits)
    {
        if (edits == null || edits.Count == 0)
            return;

        PdfAcroForm? form = document.AcroForm;
        if (form == null)
            return;

        // Whether every field that was given a drawn visual got one. Only in that case is the
        // viewer-synthesises-on-open flag cleared; if any could not be drawn (e.g. it carried no widget
        // rectangle) NeedAppearances is set so a viewer draws it rather than showing a field with no visual.
        bool allBaked = true;

        foreach (FormFieldEdit edit in edits)
        {
            if (string.IsNullOrEmpty(edit.Name))
                continue;

            PdfAcroField? field = TryGetField(form, edit.Name);
            // Read-only fields are skipped before any write is made, so their stored value and
            // appearance stay exactly as they were on disk.
            if (field == null || field.ReadOnly)
                continue;

            // The text this write left the field showing, which its drawn visual then displays.
            string? displayText = null;

            switch (edit.Kind)
            {
                case FormFieldKind.Text:
                    if (field is PdfTextField textField)
                    {
                        textField.Text = edit.StringValue ?? string.Empty;
                        // An empty string still counts as text to draw, so a cleared field gets a
                        // blank appearance in place of its old one.
                        displayText = edit.StringValue ?? string.Empty;
                    }
                    break;

                case FormFieldKind.CheckBox:
                    // A checkbox is on or off — there is no separate export value to match to.
                    if (field is PdfCheckBoxField checkBox)
                        checkBox.Checked = edit.BoolValue;
                    break;

                case FormFieldKind.Combo:
                    if (field is PdfComboBoxField combo)
                    {
                        IReadOnlyList<FormFieldOption> comboOptions = GetChoiceOptions(combo);
                        string saved = edit.StringValue ?? string.Empty;
                        int index = IndexOfExport(comboOptions, saved);
                        if (index >= 0)
                        {
                            // SelectedIndex writes /V through PDFsharp; /I is then written
                            // explicitly so the two always agree.
                            combo.SelectedIndex = index;
                            SetSelectedIndices(document, combo, [index]);
                            displayText = LabelForExport(comboOptions, saved);
                        }
                        else if (IsEditableCombo(combo))
                        {
                            // An editable combo also accepts a value the list does not offer.
                            try { combo.Elements["/V"] = new PdfString(saved); } catch { }
                            // /I is removed because a free-typed value sits at no position in the
                            // list, and a stale /I would point at the wrong option.
                            try { combo.Elements.Remove("/I"); } catch { }
                            displayText = saved;
                        }
                    }
                    break;

                case FormFieldKind.List:
                    if (field is PdfListBoxField listBox)
                    {
                        IReadOnlyList<FormFieldOption> options = GetChoiceOptions(listBox);
                        IReadOnlyList<string> allowed;
                        // Multiple values win over the single value; an edit carrying neither
                        // leaves indices empty, and the list is not changed.
                        if (edit.StringValues != null && edit.StringValues.Count > 0)
                            allowed = edit.StringValues;
                        else if (!string.IsNullOrEmpty(edit.StringValue))
                            allowed = [edit.StringValue];
                        else
                            allowed = [];
                        var indices = new List<int>(allowed.Count);
                        foreach (string value in allowed)
                        {
                            int index = IndexOfExport(options, value);
                            if (index >= 0)
                                indices.Add(index);
                        }
                        // Sorting puts the /V array in option order, and "the first" shown in the
                        // visual is then the lowest listed option, not the first one the user
                        // picked.
                        indices.Sort();
                        if (indices.Count > 0)
                        {
                            if (indices.Count == 1)
                            {
                                listBox.SelectedIndex = indices[0];
                                SetSelectedIndices(document, listBox, indices);
                                displayText = LabelForExport(options, options[indices[0]].Export);
                            }
                            else
                            {
                                // A multi-select list takes all its selections as an array of export
                                // values; the drawn visual shows the first of them.
                                try
                                {
                                    var selection = new PdfArray(document);
                                    foreach (int i in indices)
                                        selection.Elements.Add(new PdfString(options[i].Export));
                                    listBox.Elements["/V"] = selection;
                                }
                                catch { }
                                SetSelectedIndices(document, listBox, indices);
                                displayText = LabelForExport(options, options[indices[0]].Export);
                            }
                        }
                    }
                    break;

                case FormFieldKind.Radio:
                    // Radio groups get no drawn text; the selection is shown by flipping each
                    // widget's /AS to an appearance state that already exists.
                    if (field is PdfRadioButtonField radio)
                        SelectRadio(radio, edit.StringValue);
                    break;
            }

            // Only fields that show text get a drawn visual; one that could not be drawn turns the flag
            // below back on.
            if (displayText != null)
            {
                try
                {
                    // The visual is drawn after the value is set, so it always shows the value
                    // just written.
                    if (!BakeFieldAppearance(document, field, displayText))
                        allBaked = false;
                }
                catch { allBaked = false; }
            }
        }

        // With a drawn visual on every written field a viewer just shows it; when one could not be drawn
        // the viewer must generate it, so the flag is set.
        if (allBaked)
        {
            try { form.Elements.SetBoolean("/NeedAppearances", false); } catch { }
        }
        else
        {
            try { form.Elements.SetBoolean("/NeedAppearances", true); } catch { }
        }
    }

    /// <summary>
    /// Draws the field's value into each widget's normal appearance stream, so the form prints and shows
    /// even in a viewer that ignores <c>/NeedAppearances</c>. The field's <c>/DA</c> (the author's font
    /// size and colour) and quadding are carried into each stream, sized to the widget's box.
    /// Returns whether at least one appearance was written and none failed.
    /// </summary>
    private static bool BakeFieldAppearance(PdfDocument document, PdfAcroField field, string value)
    {
        bool ok = true;
        bool wroteAnyAppearance = false;

        // Read once per field: the form-wide DA default, the field's own DA and the alignment / flag bits
        // that apply to every one of its widgets, instead of once per widget.
        var formDa = SafeGetString(document.AcroForm, "/DA");
        var fieldDa = SafeGetString(field, "/DA");
        // Multiline, Comb and MaxLen are field-level (/Ff and /MaxLen), so they are read once and
        // applied to every widget.
        PdfAcroFieldFlags flags = field.Flags;
        bool multiline = flags.HasFlag(PdfAcroFieldFlags.Multiline);
        bool comb = flags.HasFlag(PdfAcroFieldFlags.Comb);
        int maxLen = SafeGetInt(field, "/MaxLen");
        int quadding = SafeGetInt(field, "/Q");

        foreach (PdfDictionary widget in EnumerateWidgets(field))
        {
            // The widget's own rectangle: the box the value is drawn into. A widget without one (or with
            // one that has no area) has nothing to draw into, so it is skipped.
            XRect? rect = ReadRect(widget);
            if (rect == null || rect.Value.Width <= 0 || rect.Value.Height <= 0)
                continue;
            double width = rect.Value.Width, height = rect.Value.Height;

            // Prefer the widget's own /DA (the field's, then the form-wide one are the fallbacks), then
            // parse it for the font size and colour the stream should draw with.
            var da = SafeGetString(widget, "/DA") ?? fieldDa ?? formDa;
            // A widget's own /Q overrides the field's. An unreadable /Q gives 0, which means left.
            int q = widget.Elements.ContainsKey("/Q") ? SafeGetInt(widget, "/Q") : quadding;
            (double? daSize, XColor? daFill) = ParseDa(da);
            var style = new NotoText.FieldStyle(
                daSize,
                daFill ?? XColors.Black,
                QuaddingToAlign(q),
                multiline,
                comb ? Math.Max(1, maxLen) : 0,
                maxLen);

            PdfReference? appearance = NotoText.BakeAppearance(document, value, width, height, style);
            if (appearance == null)
            {
                ok = false;
                continue;
            }

            // Only the normal (/N) appearance is written, and it replaces the whole /AP, which
            // drops any rollover (/R) or down (/D) appearance the widget had.
            var apDict = new PdfDictionary(document);
            apDict.Elements["/N"] = appearance;
            widget.Elements["/AP"] = apDict;
            wroteAnyAppearance = true;
        }

        // A field whose every widget lacked a usable rect, or whose drawing failed, reports not-fully-baked
        // so the caller sets NeedAppearances and a viewer generates the appearance instead.
        return ok && wroteAnyAppearance;
    }

    /// <summary>
    /// Every widget for a form <paramref name="field"/> — its <c>/Kids</c> widget annotations, or the
    /// field dictionary itself when that dictionary is also its own sole widget (a single-widget field).
    /// PDFsharp exposes no <c>Widgets</c> collection, so the visuals are taken from here.
    /// </summary>
    public static IEnumerable<PdfDictionary> EnumerateWidgets(PdfAcroField field)
    {
        PdfArray? kids = field.Elements.GetArray("/Kids");
        if (kids != null && kids.Elements.Count > 0)
        {
            bool yieldedKid = false;
            for (int i = 0; i < kids.Elements.Count; i++)
            {
                PdfDictionary? kid = ResolveDictionary(kids.Elements[i]);
                // A kid without /Rect is a child field, not a widget, and gets no visual of its
                // own.
                if (kid == null || !kid.Elements.ContainsKey("/Rect"))
                    continue;
                yieldedKid = true;
                yield return kid;
            }
            // The field dictionary is only used when none of its kids is a drawable widget; this
            // way a merged field-widget is never drawn twice.
            if (yieldedKid)
                yield break;
        }
        if (field.Elements.ContainsKey("/Rect"))
            yield return field;
    }

    /// <summary>
    /// Sets a combo or list box's selected positions after its value: the optional /I array, which a
    /// viewer reads back. With no positions to write, the entry is removed rather than left behind stale.
    /// </summary>
    private static void SetSelectedIndices(PdfDocument document, PdfAcroField field, IReadOnlyList<int> indices)
    {
        try
        {
            if (indices == null || indices.Count == 0)
            {
                field.Elements.Remove("/I");
                return;
            }
            // /I must be ascending with no duplicates.
            int[] selectedIndices = indices.Distinct().OrderBy(i => i).ToArray();
            var array = new PdfArray(document);
            foreach (int i in selectedIndices)
                array.Elements.Add(new PdfInteger(i));
            field.Elements["/I"] = array;
        }
        catch { }
    }

    /// <summary>
    /// Turns one radio-button group on to the widget whose <c>/N</c> dictionary keys it as
    /// <paramref name="exportValue"/> (the others off), then keeps the group's value pointing at it.
    /// When no widget offers that value, the group's value is left as it was.
    /// </summary>
    private static void SelectRadio(PdfRadioButtonField radio, string? exportValue)
    {
        if (string.IsNullOrEmpty(exportValue))
            return;

        // The export value may arrive as a name such as "/Yes" or bare as "Yes"; both compare
        // equal to the state key with its slash removed.
        string want = exportValue.TrimStart('/');
        bool selected = false;
        foreach (PdfDictionary widget in EnumerateWidgets(radio))
        {
            string? on = RadioOnState(widget);
            if (on != null && string.Equals(on, want, StringComparison.Ordinal))
            {
                // Every widget whose on-state matches is turned on, so radios that share one
                // export value stay in step with each other.
                widget.Elements.SetName("/AS", "/" + want);
                selected = true;
            }
            else
            {
                widget.Elements.SetName("/AS", "/Off");
            }
        }
        // When nothing matched, every widget has already been set to /Off while /V keeps its old
        // value, so the drawn state and the value can then disagree.
        if (selected)
        {
            try { radio.Elements.SetName("/V", "/" + want); } catch { }
        }
    }

    /// <summary>
    /// The on-state name of a radio widget - the /AP /N dictionary key that is not /Off - or null when
    /// this widget carries no on-state appearance.
    /// </summary>
    private static string? RadioOnState(PdfDictionary widget)
    {
        PdfDictionary? states = widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
        if (states == null)
            return null;

        // Only the first non-/Off key is taken; a widget normally has just one on-state, and any
        // further keys are ignored.
        foreach (var entry in states.Elements)
        {
            string key = entry.Key;
            if (!string.Equals(key, "/Off", StringComparison.Ordinal))
                return key.TrimStart('/');
        }
        return null;
    }

    /// <summary>
    /// The export values a radio group can take: the distinct non-<c>/Off</c> state names across its widgets.
    /// </summary>
    private static IReadOnlyList<FormFieldOption> RadioOptions(PdfRadioButtonField radio)
    {
        var options = new List<FormFieldOption>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (PdfDictionary widget in EnumerateWidgets(radio))
        {
            string? on = RadioOnState(widget);
            if (!string.IsNullOrEmpty(on) && seen.Add(on))
                options.Add(FormFieldOption.Of(on));
        }
        return options;
    }

    /// <summary>
    /// The font size and fill colour of a field's default appearance (<c>/DA</c>) string. The last
    /// <c>Tf</c> supplies the size (a size of zero or less means automatic and leaves it null); the last
    /// <c>g</c>, <c>rg</c> or <c>k</c> operator supplies the colour. Either is null when absent.
    /// </summary>
    private static (double? Size, XColor? Fill) ParseDa(string? da)
    {
        if (string.IsNullOrWhiteSpace(da))
            return (null, null);

        // Operands precede their operator, so the string is split on whitespace and read backwards from
        // each operator.
        string[] tokens = da.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        double? size = null;
        XColor? fill = null;
        for (int i = 0; i < tokens.Length; i++)
        {
            switch (tokens[i])
            {
                case "Tf":
                    if (i >= 1 && TryNum(tokens[i - 1], out double tf))
                        size = tf > 0 ? tf : null;
                    break;
                case "g" when i >= 1 && TryNum(tokens[i - 1], out double gray):
                    fill = XColor.FromGrayScale(Clamp01(gray));
                    break;
                case "rg" when i >= 3 && TryNum(tokens[i - 3], out double r)
                                       && TryNum(tokens[i - 2], out double g)
                                       && TryNum(tokens[i - 1], out double b):
                    fill = XColor.FromArgb(255, To255(r), To255(g), To255(b));
                    break;
                case "k" when i >= 4 && TryNum(tokens[i - 4], out double cc)
                                      && TryNum(tokens[i - 3], out double cm)
                                      && TryNum(tokens[i - 2], out double cy)
                                      && TryNum(tokens[i - 1], out double ck):
                    fill = CmykToRgb(cc, cm, cy, ck);
                    break;
            }
        }
        return (size, fill);
    }

    /// <summary>A field's quadding (<c>/Q</c>) as the emitter's line alignment; the default is left.</summary>
    private static NotoText.TextAlign QuaddingToAlign(int q) => q switch
    {
        1 => NotoText.TextAlign.Center,
        2 => NotoText.TextAlign.Right,
        _ => NotoText.TextAlign.Left,
    };

    private static bool TryNum(string s, out double v) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v);

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);

    /// <summary>
    /// Example: 0.5 → Math.Round(127.5) = 128, because .NET rounds halves to even by default.
    /// </summary>
    private static int To255(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>Converts a 0–1 CMYK colour to an sRGB <see cref="XColor"/>.</summary>
    private static XColor CmykToRgb(double c, double m, double y, double k)
    {
        c = Clamp01(c); m = Clamp01(m); y = Clamp01(y); k = Clamp01(k);
        // This is the simple conversion with no colour profile. For example, c=0, m=1, y=1, k=0.5
        // gives (128, 0, 0), a dark red.
        int r = To255((1 - c) * (1 - k));
        int g = To255((1 - m) * (1 - k));
        int b = To255((1 - y) * (1 - k));
        return XColor.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// The dictionary an item points at, whether it is held directly (PDF permits an inline dictionary
    /// where an indirect reference is usual) or through a reference; null for anything else.
    /// </summary>
    private static PdfDictionary? ResolveDictionary(PdfItem? item) => item switch
    {
        PdfReference reference => reference.Value as PdfDictionary,
        PdfDictionary dictionary => dictionary,
        _ => null,
    };

    /// <summary>
    /// A widget's own <c>/Rect</c> as an <see cref="XRect"/>, normalised so the width and height are
    /// positive regardless of the corner order. Null when the rectangle is missing or has no area, so a
    /// caller never draws into a degenerate box.
    /// </summary>
    private static XRect? ReadRect(PdfDictionary widget)
    {
        try
        {
            PdfRectangle? rect = widget.Elements.GetRectangle("/Rect");
            if (rect == null)
                return null;
            double x = Math.Min(rect.X1, rect.X2);
            double y = Math.Min(rect.Y1, rect.Y2);
            double width = Math.Abs(rect.X2 - rect.X1);
            double height = Math.Abs(rect.Y2 - rect.Y1);
            // A PDF rectangle may list its corners in either order, so min and abs normalise it.
            // For example, [100 50 20 10] becomes x=20, y=10, w=80, h=40.
            return width <= 0 || height <= 0 ? null : new XRect(x, y, width, height);
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeGetString(PdfDictionary? dict, string key)
    {
        try
        {
            if (dict != null && dict.Elements.ContainsKey(key))
            {
                string value = dict.Elements.GetString(key);
                // An empty string is returned as null so that the `??` fallbacks move on to the
                // next /DA source.
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }
        catch { }
        return null;
    }

    private static int SafeGetInt(PdfDictionary? dict, string key)
    {
        // A missing or unreadable key gives 0, which callers take to mean "no MaxLen" or
        // "left-aligned".
        try { return dict != null && dict.Elements.ContainsKey(key) ? dict.Elements.GetInteger(key) : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// The user-given field label (<c>/TU</c>, e.g. "Given name") for a form field, or empty when the form
    /// author set none. When present it is the friendly caption to show in place of the opaque PDF field name.
    /// </summary>
    private static string ReadUserLabel(PdfAcroField field) => SafeGetString(field, "/TU") ?? string.Empty;

    /// <summary>
    /// The current state of one field: its kind, its current value and (for a choice) its options.
    /// Push buttons, signatures and the like - fields this tool deliberately cannot fill - are reported
    /// as a read-only <see cref="FormFieldKind.Unsupported"/> entry.
    /// </summary>
    private static FormFieldInfo? Describe(string name, PdfAcroField field)
    {
        string userLabel = ReadUserLabel(field);
        switch (field)
        {
            case PdfTextField text:
                return new FormFieldInfo
                {
                    Name = name,
                    Kind = FormFieldKind.Text,
                    CurrentText = text.Text ?? string.Empty,
                    ReadOnly = text.ReadOnly,
                    Required = IsRequired(text),
                    UserLabel = userLabel,
                    MaxLength = Math.Max(0, SafeGetInt(text, "/MaxLen")),
                    IsMultiline = HasFlag(text, PdfAcroFieldFlags.Multiline),
                };

            case PdfCheckBoxField check:
                return new FormFieldInfo
                {
                    Name = name,
                    Kind = FormFieldKind.CheckBox,
                    CurrentChecked = check.Checked,
                    ReadOnly = check.ReadOnly,
                    UserLabel = userLabel,
                };

            case PdfComboBoxField combo:
            {
                var options = GetChoiceOptions(combo);
                return new FormFieldInfo
                {
                    Name = name,
                    Kind = FormFieldKind.Combo,
                    Options = options,
                    CurrentText = SelectedExport(options, combo.SelectedIndex),
                    ReadOnly = combo.ReadOnly,
                    EditableCombo = IsEditableCombo(combo),
                    Required = IsRequired(combo),
                    UserLabel = userLabel,
                };
            }

            case PdfListBoxField list:
            {
                var options = GetChoiceOptions(list);
                bool multiSelect = HasFlag(list, PdfAcroFieldFlags.MultiSelect);
                // A single-select list reads only SelectedIndex. For a multi-select one,
                // CurrentText falls back to SelectedIndex when neither /V nor /I matches any
                // option.
                var selected = multiSelect
                    ? ReadSelectedExports(list, options)
                    : [];
                return new FormFieldInfo
                {
                    Name = name,
                    Kind = FormFieldKind.List,
                    Options = options,
                    CurrentText = selected.Count > 0 ? selected[0] : SelectedExport(options, list.SelectedIndex),
                    CurrentValues = selected,
                    ReadOnly = list.ReadOnly,
                    MultiSelect = multiSelect,
                    Required = IsRequired(list),
                    UserLabel = userLabel,
                };
            }

            case PdfRadioButtonField radio:
            {
                var options = RadioOptions(radio);
                return new FormFieldInfo
                {
                    Name = name,
                    Kind = FormFieldKind.Radio,
                    Options = options,
                    CurrentText = (SafeGetString(radio, "/V") ?? string.Empty).TrimStart('/'),
                    ReadOnly = radio.ReadOnly || options.Count == 0,
                    Required = IsRequired(radio),
                    UserLabel = userLabel,
                };
            }

            default:
                // Push buttons, signature fields, and anything a future PDFsharp type appears as.
                return new FormFieldInfo { Name = name, Kind = FormFieldKind.Unsupported, ReadOnly = true, UserLabel = userLabel };
        }
    }

    /// <summary>
    /// A combo or list box's <c>/Opt</c> options in declaration order: an entry can be a bare export value
    /// or an [export, display] pair, which carry their own label explicitly.
    /// </summary>
    private static IReadOnlyList<FormFieldOption> GetChoiceOptions(PdfAcroField field)
    {
        try
        {
            PdfArray? opt = field.Elements.GetArray("/Opt");
            if (opt == null)
                return [];

            var options = new List<FormFieldOption>(opt.Elements.Count);
            for (int i = 0; i < opt.Elements.Count; i++)
            {
                PdfItem item = opt.Elements[i];
                if (item is PdfString bare)
                {
                    options.Add(FormFieldOption.Of(bare.Value));
                    continue;
                }
                // The [export, display] pair form lets the stored value and the text shown on
                // screen differ.
                if (item is PdfArray pair && pair.Elements.Count >= 2
                                          && pair.Elements[0] is PdfString export
                                          && pair.Elements[1] is PdfString label)
                {
                    options.Add(new FormFieldOption { Export = export.Value, Label = label.Value });
                    continue;
                }
                // A one-item pair, or any other array starting with a string, still names a choice.
                if (item is PdfArray single && single.Elements.Count >= 1
                                            && single.Elements[0] is PdfString value)
                {
                    options.Add(FormFieldOption.Of(value.Value));
                }
            }
            return options;
        }
        catch { }
        return [];
    }

    private static string SelectedExport(IReadOnlyList<FormFieldOption> options, int index) =>
        index >= 0 && index < options.Count ? options[index].Export : string.Empty;

    /// <summary>The position of the option whose export value is <paramref name="export"/>, or -1.</summary>
    private static int IndexOfExport(IReadOnlyList<FormFieldOption> options, string export)
    {
        for (int i = 0; i < options.Count; i++)
            if (string.Equals(options[i].Export, export, StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>
    /// The export values a list box currently has selected: its <c>/V</c> (a string or an array) when it
    /// carries a matching one, otherwise the <c>/I</c> positions into the options.
    /// </summary>
    private static IReadOnlyList<string> ReadSelectedExports(
        PdfAcroField listBox, IReadOnlyList<FormFieldOption> options)
    {
        var selected = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            PdfItem? value = listBox.Elements["/V"];
            if (value != null)
            {
                // /V may be an indirect reference to the array, so it is resolved one level before
                // its type is checked.
                PdfItem inner = value is PdfReference reference ? reference.Value : value;
                if (inner is PdfArray multiple)
                {
                    foreach (PdfItem item in multiple.Elements)
                    {
                        string? export = AsExport(item);
                        // Values that match no option are dropped, so the list reports only
                        // choices it can actually show.
                        if (export != null && IndexOfExport(options, export) >= 0 && seen.Add(export))
                            selected.Add(export);
                    }
                }
                else if (inner is PdfString single && !string.IsNullOrEmpty(single.Value)
                                                    && IndexOfExport(options, single.Value) >= 0
                                                    && seen.Add(single.Value))
                {
                    selected.Add(single.Value);
                }
            }
            if (selected.Count == 0)
            {
                // /I is consulted only when /V gave nothing usable; positions outside the options
                // range are ignored.
                PdfItem? indices = listBox.Elements["/I"];
                if (indices != null)
                {
                    PdfItem inner = indices is PdfReference reference ? reference.Value : indices;
                    if (inner is PdfArray positions)
                        foreach (PdfItem item in positions.Elements)
                            if (item is PdfInteger position && position.Value >= 0
                                                            && position.Value < options.Count
                                                            && seen.Add(options[position.Value].Export))
                                selected.Add(options[position.Value].Export);
                }
            }
        }
        catch { }
        return selected;
    }

    /// <summary>
    /// An export value from a string or a name item; null for anything else. PDF permits either spelling
    /// for a choice's value; a name's leading slash is dropped.
    /// </summary>
    private static string? AsExport(PdfItem? item) => item switch
    {
        PdfString text when !string.IsNullOrEmpty(text.Value) => text.Value,
        PdfName name when !string.IsNullOrEmpty(name.Value) => name.Value.TrimStart('/'),
        PdfReference reference => AsExport(reference.Value),
        _ => null,
    };

    /// <summary>The display label for the option with this export value, or the export itself if absent.</summary>
    private static string LabelForExport(IReadOnlyList<FormFieldOption> options, string export)
    {
        int index = IndexOfExport(options, export);
        // When there is no matching option, the raw export is drawn, as with a free-typed value on
        // an editable combo.
        return index < 0 ? export : options[index].Label;
    }

    /// <summary>Whether a combo box is editable (the Edit flag), i.e. accepts a value not in its list.</summary>
    private static bool IsEditableCombo(PdfAcroField combo) =>
        HasFlag(combo, PdfAcroFieldFlags.Edit);

    /// <summary>Whether a field is required (the Required flag) — to fill out, so worth flagging.</summary>
    private static bool IsRequired(PdfAcroField field) =>
        HasFlag(field, PdfAcroFieldFlags.Required);

    /// <summary>Whether a field's <c>/Ff</c> flags include the given bit.</summary>
    private static bool HasFlag(PdfAcroField field, PdfAcroFieldFlags flag)
    {
        try
        {
            return field.Flags.HasFlag(flag);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The form field at a fully qualified name, or null when the lookup fails.</summary>
    private static PdfAcroField? TryGetField(PdfAcroForm form, string name)
    {
        try
        {
            // PDFsharp looks fields up by fully qualified name; a failed lookup is reported as
            // null, and the edit or entry is skipped.
            return form.Fields[name];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every field's fully qualified name - terminal fields and field nodes alike - or an empty list when
    /// they cannot be read.
    /// </summary>
    private static List<string> SafeDescendantNames(PdfAcroForm form)
    {
        try { return form.Fields.DescendantNames?.ToList() ?? []; } catch { return []; }
    }

    /// <summary>
    /// The names of the document's root field nodes; the fallback when the fully qualified names are
    /// absent or unreadable.
    /// </summary>
    private static List<string> SafeTopLevelNames(PdfAcroForm form)
    {
        try { return form.Fields.Names?.ToList() ?? []; } catch { return []; }
    }
}
