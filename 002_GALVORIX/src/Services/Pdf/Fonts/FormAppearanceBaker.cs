/*
 * Renders the current value of AcroForm text and choice fields into each widget's normal
 * appearance stream (/AP /N), so a viewer can show the value without regenerating it. BakeAll
 * walks the form's field names and passes each field to BakeField. BakeTextWidget does the same
 * for one widget dictionary that the caller supplies. Both paths read the flags, alignment, /DA
 * color and size, and /MaxLen, then call BuildAppearance, which draws with NotoText into an XForm,
 * and AttachAppearance. Exceptions are logged per field or per widget, so the remaining fields and
 * widgets are still processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;

namespace GALVORIX.Services.Pdf.Fonts
{
    internal static class FormAppearanceBaker
    {
        /// <summary>
        /// Field-flag bits tested against the /Ff integer: multiline text and comb (evenly spaced
        /// character cells). All other bits are ignored.
        /// </summary>
        private const int FfMultiline = 0x1000;
        private const int FfComb = 0x1000000;

        /// <summary>
        /// A null document or form makes this a no-op. Names come from DescendantNames first and
        /// fall back to the top-level Names only if that list is empty. The HashSet skips empty and
        /// repeated names, so each field is baked once.
        /// </summary>
        public static void BakeAll(PdfDocument document, PdfAcroForm form)
        {
            if (document is null || form is null)
            {
                return;
            }

            // Makes sure the AcroForm has a /DR resource dictionary, adding an empty one if it is
            // absent. Any failure here is ignored and baking continues.
            try
            {
                var elements = form.Elements;
                if (!elements.ContainsKey("/DR"))
                {
                    elements["/DR"] = new PdfDictionary(document);
                }
            }
            catch
            {
            }

            var names = SafeNames(form, descendant: true);
            if (names.Length == 0)
            {
                names = SafeNames(form, descendant: false);
            }

            var baked = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name) || !baked.Add(name))
                {
                    continue;
                }

                // A name that cannot be looked up, or that resolves to null, is skipped rather
                // than ending the loop.
                PdfAcroField? field;
                try
                {
                    field = form.Fields[name];
                }
                catch
                {
                    continue;
                }

                if (field is null)
                {
                    continue;
                }

                try
                {
                    BakeField(document, field);
                }
                catch (Exception ex)
                {
                    FontLog.Warn("Appearance bake skipped a field ('" + name + "').", ex);
                }
            }
        }

        /// <summary>
        /// Bakes one widget/field dictionary pair directly, without going through form.Fields, and
        /// does not check for detected widgets. /Ff bits from both dictionaries are OR-ed together.
        /// /Q comes from the widget if it has the key, otherwise from the field. /MaxLen comes from
        /// the widget unless it is missing or not positive there. An empty value clears /N instead
        /// of drawing.
        /// </summary>
        internal static void BakeTextWidget(PdfDocument document, PdfDictionary widget,
            PdfDictionary field, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    ClearAppearance(widget);
                    return;
                }

                var rect = WidgetRect(widget);
                if (rect is null)
                {
                    return;
                }

                var w = rect.Value.w;
                var h = rect.Value.h;
                // A rectangle with no area leaves nothing to draw in, so the widget keeps whatever
                // appearance it already had.
                if (w <= 0 || h <= 0)
                {
                    return;
                }

                int ff = SafeInt(field, "/Ff") | SafeInt(widget, "/Ff");
                var q = widget.Elements.ContainsKey("/Q")
                    ? SafeInt(widget, "/Q")
                    : SafeInt(field, "/Q");
                var da = DaString(widget) ?? DaString(field);
                int maxLen = SafeInt(widget, "/MaxLen");
                if (maxLen <= 0)
                {
                    maxLen = SafeInt(field, "/MaxLen");
                }

                var built = BuildAppearance(document, value, w, h,
                    QuaddingAlign(q), DaColor(da),
                    (ff & FfMultiline) != 0, (ff & FfComb) != 0, maxLen, DaSize(da));
                if (built is null)
                {
                    return;
                }

                AttachAppearance(document, widget, built.Value.pdf);
            }
            catch (Exception ex)
            {
                FontLog.Warn("An unlisted field's appearance could not be baked.", ex);
            }
        }

        /// <summary>
        /// Returns an empty array when the list is null or reading it throws, which lets BakeAll
        /// fall back to the other list.
        /// </summary>
        private static string[] SafeNames(PdfAcroForm form, bool descendant)
        {
            try
            {
                return (descendant ? form.Fields.DescendantNames : form.Fields.Names)
                       ?? Array.Empty<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Widgets recognised by DetectedFieldReader are left untouched. Only text, combo box and
        /// list box fields are baked; any other field type returns at once.
        /// </summary>
        private static void BakeField(PdfDocument document, PdfAcroField field)
        {
            if (Galvorix.Core.Forms.DetectedFieldReader.IsDetectedWidget(field))
            {
                return;
            }

            bool isText = field is PdfTextField;
            bool isChoice = field is PdfComboBoxField || field is PdfListBoxField;
            if (!isText && !isChoice)
            {
                return;
            }

            // Choice fields show the /Opt label for the selected export value, and text fields
            // show their text. The value is read once and reused for every widget.
            var value = isChoice ? ChoiceDisplayValue(field) : ReadStringValue(field);
            var widgets = WidgetsOf(field);

            // An empty value removes each widget's /N stream, so an old appearance does not keep
            // showing text that is no longer in the field.
            if (string.IsNullOrEmpty(value))
            {
                foreach (var w in widgets)
                {
                    try
                    {
                        ClearAppearance(w);
                    }
                    catch (Exception ex)
                    {
                        FontLog.Warn("Could not clear a stale field appearance.", ex);
                    }
                }

                return;
            }

            int ff = SafeInt(field, "/Ff");
            bool multiline = (ff & FfMultiline) != 0;
            bool comb = (ff & FfComb) != 0;
            // Text fields use the MaxLength property, while choice fields read /MaxLen from the
            // field dictionary (0 when absent). Flags and max length are per field. Alignment,
            // color and size below are re-read for each widget, with the widget's entries taking
            // priority.
            int maxLen = field is PdfTextField tf ? tf.MaxLength : SafeInt(field, "/MaxLen");

            foreach (var widget in widgets)
            {
                var rect = WidgetRect(widget);
                if (rect is null || rect.Value.w <= 0 || rect.Value.h <= 0)
                {
                    continue;
                }

                var align = QuaddingAlign(SafeQuadding(widget, field));
                var da = DaString(widget) ?? DaString(field);
                var color = DaColor(da);
                var daSize = DaSize(da);

                // If building or attaching one widget's appearance throws, the error is logged and
                // the loop moves on to the next widget.
                try
                {
                    var built = BuildAppearance(document, value, rect.Value.w, rect.Value.h,
                        align, color, multiline, comb, maxLen, daSize);
                    if (built is null)
                    {
                        continue;
                    }

                    AttachAppearance(document, widget, built.Value.pdf);
                }
                catch (Exception ex)
                {
                    FontLog.Warn("Widget appearance bake failed; " +
                                 "falling back to /NeedAppearances for this widget.", ex);
                }
            }
        }

        /// <summary>
        /// /Opt entries that are two-element [export, label] arrays are matched by exact ordinal
        /// export string. The first match returns its label, or the value itself if the label is
        /// empty. Plain-string entries, malformed entries, no match or any exception all fall back
        /// to the raw value. Example: value "US" with /Opt [["US" "United States"]] yields "United
        /// States".
        /// </summary>
        private static string ChoiceDisplayValue(PdfAcroField field)
        {
            var value = ReadStringValue(field);
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            try
            {
                var opt = field.Elements.GetArray("/Opt");
                if (opt is null)
                {
                    return value;
                }

                foreach (var item in opt.Elements)
                {
                    PdfObject? entry = Resolve(item);
                    if (entry is not PdfArray pair || pair.Elements.Count < 2)
                    {
                        continue;
                    }

                    if (pair.Elements[0] is not PdfString export)
                    {
                        continue;
                    }

                    if (pair.Elements[1] is not PdfString label)
                    {
                        continue;
                    }

                    if (string.Equals(export.Value, value, StringComparison.Ordinal))
                    {
                        return string.IsNullOrEmpty(label.Value) ? value : label.Value;
                    }
                }
            }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// Draws the value into a new XForm of size w×h and returns the PDF reference and form
        /// XObject behind it, or null when either cannot be obtained. The font size is the /DA size
        /// clamped to 4–12 points, with 12 when /DA gives none (0): 18 becomes 12, 2 becomes 4, and
        /// 9 stays 9. Comb drawing needs a positive maxLen and receives the untrimmed value;
        /// multiline and single-line text are first trimmed by Cap.
        /// </summary>
        private static (PdfReference pdf, PdfFormXObject form)? BuildAppearance(PdfDocument document,
            string value, double w, double h, NotoText.Align align, XColor color,
            bool multiline, bool comb, int maxLen, double daSize)
        {
            var appearance = new XForm(document, new XSize(w, h));
            // The using block ends drawing before the form's PDF object is fetched below.
            using (XGraphics gfx = XGraphics.FromForm(appearance))
            {
                var fontSize = daSize > 0 ? Math.Clamp(daSize, 4d, 12d) : 12d;
                if (comb && maxLen > 0)
                {
                    NotoText.DrawComb(gfx, value, 0, 0, w, h, maxLen, color, fontSize);
                }
                else if (multiline)
                {
                    NotoText.DrawMultiline(gfx, Cap(value, maxLen), 0, 0, w, h, align, color, fontSize);
                }
                else
                {
                    NotoText.DrawInBox(gfx, Cap(value, maxLen), 0, 0, w, h, null, align, color,
                        fontSize);
                }
            }

            // The XForm's PDF object is reached through the non-public PdfForm property held in
            // PdfFormProp. If that property is missing or yields no PdfObject, no appearance is
            // produced.
            var pdfObject = PdfFormProp?.GetValue(appearance) as PdfObject;
            if (pdfObject is null)
            {
                return null;
            }

            // An object not yet registered with the document has no reference, and /N needs one,
            // so it is added here. If adding fails, the reference check below returns null.
            if (pdfObject.Reference is null)
            {
                try
                {
                    document.Internals.AddObject(pdfObject);
                }
                catch
                {
                }
            }

            var reference = pdfObject.Reference;
            if (reference is null)
            {
                return null;
            }

            return (reference, (PdfFormXObject)pdfObject);
        }

        /// <summary>
        /// Truncates the value to at most maxLen code points, counting a valid surrogate pair as
        /// one so a pair is never split. A maxLen of 0 or less means no limit. Example: "a😀bc" with
        /// maxLen 3 advances index 0→1→3→4 while count reaches 3, then returns Substring(0, 4),
        /// which is "a😀b".
        /// </summary>
        private static string Cap(string value, int maxLen)
        {
            if (maxLen <= 0 || string.IsNullOrEmpty(value))
            {
                return value;
            }

            int count = 0;
            int index = 0;
            while (index < value.Length)
            {
                if (count == maxLen)
                {
                    return value.Substring(0, index);
                }

                index += char.IsHighSurrogate(value[index]) && index + 1 < value.Length
                         && char.IsLowSurrogate(value[index + 1])
                    ? 2
                    : 1;
                count++;
            }

            return value;
        }

        /// <summary>
        /// Creates /AP when it is missing and replaces only its /N entry, leaving other entries
        /// such as /D in place.
        /// </summary>
        private static void AttachAppearance(PdfDocument document, PdfDictionary widget,
            PdfReference normal)
        {
            var ap = widget.Elements.GetDictionary("/AP");
            if (ap is null)
            {
                ap = new PdfDictionary(document);
                widget.Elements["/AP"] = ap;
            }

            ap.Elements["/N"] = normal;
        }

        /// <summary>
        /// Removes the normal appearance and deletes /AP entirely once it has no entries left. A
        /// widget without /AP is left as it is.
        /// </summary>
        private static void ClearAppearance(PdfDictionary widget)
        {
            var ap = widget.Elements.GetDictionary("/AP");
            if (ap is null)
            {
                return;
            }

            if (ap.Elements.ContainsKey("/N"))
            {
                ap.Elements.Remove("/N");
            }

            if (ap.Elements.Count == 0)
            {
                widget.Elements.Remove("/AP");
            }
        }

        /// <summary>
        /// Each dictionary in /Kids is treated as a widget: references are resolved and
        /// non-dictionary kids are dropped. When /Kids is absent, empty, holds no dictionaries or
        /// cannot be read, the field dictionary itself is the only widget.
        /// </summary>
        private static IReadOnlyList<PdfDictionary> WidgetsOf(PdfAcroField field)
        {
            var list = new List<PdfDictionary>();
            try
            {
                var kids = field.Elements.GetArray("/Kids");
                if (kids is not null && kids.Elements.Count > 0)
                {
                    foreach (var item in kids.Elements)
                    {
                        var dict = Resolve(item) as PdfDictionary;
                        if (dict is not null)
                        {
                            list.Add(dict);
                        }
                    }

                    if (list.Count > 0)
                    {
                        return list;
                    }
                }
            }
            catch
            {
            }

            list.Add(field);
            return list;
        }

        /// <summary>
        /// Width and height are taken as absolute values, so a rectangle with reversed corners
        /// still has a positive size. A missing, zero or unreadable /Rect gives null.
        /// </summary>
        private static (double w, double h)? WidgetRect(PdfDictionary widget)
        {
            try
            {
                var rect = widget.Elements.GetRectangle("/Rect");
                if (rect is null || rect.IsZero)
                {
                    return null;
                }

                return (Math.Abs(rect.Width), Math.Abs(rect.Height));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A widget /Q overrides a field /Q. Absent or unreadable values give 0, which
        /// QuaddingAlign maps to left.
        /// </summary>
        private static int SafeQuadding(PdfDictionary widget, PdfAcroField field)
        {
            try
            {
                if (widget.Elements.ContainsKey("/Q"))
                {
                    return widget.Elements.GetInteger("/Q");
                }

                if (field.Elements.ContainsKey("/Q"))
                {
                    return field.Elements.GetInteger("/Q");
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// 1 is center and 2 is right; 0 and any other value fall back to left.
        /// </summary>
        private static NotoText.Align QuaddingAlign(int q)
        {
            return q switch
            {
                1 => NotoText.Align.Center,
                2 => NotoText.Align.Right,
                _ => NotoText.Align.Left,
            };
        }

        /// <summary>
        /// Scans the whitespace-split /DA tokens for the g, rg and k color operators and reads
        /// their operands from the tokens just before each one. A later operator overrides an
        /// earlier one, operators with missing or unparsable operands are ignored, and no match
        /// gives black. Example: "/Helv 10 Tf 0 0.5 1 rg" gives (0, 128, 255), because 0.5×255 =
        /// 127.5 rounds to 128.
        /// </summary>
        private static XColor DaColor(string? da)
        {
            if (string.IsNullOrEmpty(da))
            {
                return XColors.Black;
            }

            try
            {
                var tokens = da!.Split(new[] { ' ', '\n', '\r', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                XColor result = XColors.Black;
                bool found = false;
                for (int i = 0; i < tokens.Length; i++)
                {
                    switch (tokens[i])
                    {
                        case "g":
                            if (i >= 1 && double.TryParse(tokens[i - 1], NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out var gray))
                            {
                                result = XColor.FromArgb(Comp(gray), Comp(gray), Comp(gray));
                                found = true;
                            }

                            break;
                        case "rg":
                            if (i >= 3 && double.TryParse(tokens[i - 3], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var r)
                                       && double.TryParse(tokens[i - 2], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var g)
                                       && double.TryParse(tokens[i - 1], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var b))
                            {
                                result = XColor.FromArgb(Comp(r), Comp(g), Comp(b));
                                found = true;
                            }

                            break;
                        case "k":
                            if (i >= 4 && double.TryParse(tokens[i - 4], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var c)
                                       && double.TryParse(tokens[i - 3], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var m)
                                       && double.TryParse(tokens[i - 2], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var y)
                                       && double.TryParse(tokens[i - 1], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var kk))
                            {
                                // CMYK is turned into RGB by multiplying each component's
                                // complement by the complement of black. For example, c 0.2 with k
                                // 0.5 gives red 0.8×0.5 = 0.4, which is 102; "0 1 1 0 k" gives
                                // (255, 0, 0).
                                result = XColor.FromArgb(Comp((1 - c) * (1 - kk)),
                                    Comp((1 - m) * (1 - kk)), Comp((1 - y) * (1 - kk)));
                                found = true;
                            }

                            break;
                    }
                }

                return found ? result : XColors.Black;
            }
            catch
            {
                return XColors.Black;
            }
        }

        /// <summary>
        /// Returns the operand of the last Tf whose size parses as a positive number. So "/Helv 0
        /// Tf" (auto size) and an absent /DA both give 0, which BuildAppearance turns into 12.
        /// </summary>
        private static double DaSize(string? da)
        {
            if (string.IsNullOrEmpty(da))
            {
                return 0;
            }

            try
            {
                var tokens = da!.Split(new[] { ' ', '\n', '\r', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                double size = 0;
                for (int i = 1; i < tokens.Length; i++)
                {
                    if (tokens[i] != "Tf")
                    {
                        continue;
                    }

                    if (double.TryParse(tokens[i - 1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                    {
                        size = parsed;
                    }
                }

                return size;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps a 0–1 channel to 0–255 with rounding and clamps out-of-range inputs, e.g. 1.2 gives
        /// 255 and -0.1 gives 0.
        /// </summary>
        private static byte Comp(double v) =>
            (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

        /// <summary>
        /// Returns null when /DA is absent or unreadable, which lets callers fall back from the
        /// widget to the field.
        /// </summary>
        private static string? DaString(PdfDictionary dict)
        {
            try
            {
                return dict.Elements.ContainsKey("/DA") ? dict.Elements.GetString("/DA") : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An empty string is the no-value result, and BakeField treats it as the signal to clear
        /// appearances.
        /// </summary>
        private static string ReadStringValue(PdfAcroField field)
        {
            try
            {
                if (field is PdfTextField tf)
                {
                    return tf.Text ?? string.Empty;
                }

                if (field is PdfComboBoxField combo)
                {
                    return SelectedText(combo);
                }

                if (field is PdfListBoxField list)
                {
                    return SelectedText(list);
                }

                if (field.Value is PdfString s)
                {
                    return s.Value;
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Prefers the field's Value when it is a non-empty PdfString, then the raw /V string, and
        /// otherwise returns empty.
        /// </summary>
        private static string SelectedText(PdfAcroField field)
        {
            try
            {
                if (field.Value is PdfString value && !string.IsNullOrEmpty(value.Value))
                {
                    return value.Value;
                }

                var raw = field.Elements.GetString("/V");
                if (!string.IsNullOrEmpty(raw))
                {
                    return raw!;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Missing keys, non-integer values and exceptions all read as 0, so callers treat 0 as
        /// unset: no flags, left alignment, no length limit.
        /// </summary>
        private static int SafeInt(PdfDictionary dict, string key)
        {
            try
            {
                return dict.Elements.ContainsKey(key) ? dict.Elements.GetInteger(key) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Follows an indirect reference to its object and returns direct objects as they are; any
        /// other item gives null.
        /// </summary>
        private static PdfObject? Resolve(PdfItem item) => item switch
        {
            PdfReference r => r.Value,
            PdfObject o => o,
            _ => null,
        };

        /// <summary>
        /// Looked up once. It is null if XForm has no such non-public instance property, and
        /// BuildAppearance then always returns null.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo? PdfFormProp =
            typeof(XForm).GetProperty("PdfForm", System.Reflection.BindingFlags.Instance |
                                                 System.Reflection.BindingFlags.NonPublic);
    }
}
