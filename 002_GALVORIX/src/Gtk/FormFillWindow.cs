/*
 * Builds a modal dialog that shows one editable row per form field and resolves a task with the
 * user's edits. ShowAsync keys the caller's earlier edits by field name, and BuildRow picks a
 * widget from each field's kind, preferring an earlier edit's value over the document's current
 * one. Apply runs Collect, which reads every writable row's widget back into an edit and maps
 * labels to export values. Cancel and window close both resolve with null. The helpers at the end
 * translate between option labels and export values by ordinal, case-sensitive comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravelyAccountGtk;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// Dialog for filling in an AcroForm's fields. Each row is laid out from the field's
/// type: a checkbox for "CheckBox" fields, a dropdown for "Combo"/"List"/"Radio" fields
/// (with an editable entry for editable combos), and a plain entry for "Text" fields.
/// Apply returns the edited values of all writable fields; Cancel or closing returns null.
/// </summary>
internal static class FormFillWindow
{
    /// <summary>
    /// Pairs a field with the widget built for it. ChoiceOptions and ChoiceValue let SelectedExport
    /// turn a dropdown index back into an export value, or fall back to the value the row was shown
    /// with.
    /// </summary>
    private sealed class FieldRow
    {
        public FormFieldInfo Info = null!;
        // Exactly one of these is non-null, depending on the field's kind.
        public Entry? TextEntry;
        public CheckButton? CheckButton;
        public DropDown? Dropdown;
        public Entry? EditableComboEntry;
        public IReadOnlyList<FieldOption> ChoiceOptions = Array.Empty<FieldOption>();
        public string? ChoiceValue;
    }

    /// <summary>
    /// Returns as soon as the dialog is presented. The task completes later from Finish or the
    /// close handler, whichever calls TrySetResult first.
    /// </summary>
    public static Task<IReadOnlyList<FormFieldEdit>?> ShowAsync(
        Window parent,
        IReadOnlyList<FormFieldInfo> fields,
        IReadOnlyList<FormFieldEdit> existing)
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<FormFieldEdit>?>();
        var dialog = GalvorixDialogs.NewModal(parent, "Fill form");
        dialog.SetDefaultSize(460, 520);

        var outer = GalvorixDialogs.ModalBox();
        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText("Fill form");
        outer.Append(heading);
        outer.Append(GalvorixDialogs.WrapLabel("Type values into this document's form fields."));

        var rows = new List<FieldRow>();
        var fieldsBox = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 0);
        // A null list counts as empty, and edits with an empty name are dropped. When names
        // repeat, the later edit wins: edits "A"="x" then "A"="y" give "A" → "y".
        var priorByName = (existing ?? Array.Empty<FormFieldEdit>())
            .Where(e => !string.IsNullOrEmpty(e.Name))
            .GroupBy(e => e.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        foreach (var info in fields ?? Array.Empty<FormFieldInfo>())
        {
            // With no match, prior stays null and BuildRow falls back to the field's current
            // value.
            priorByName.TryGetValue(info.Name, out var prior);
            rows.Add(BuildRow(fieldsBox, info, prior));
        }

        // BuildRow returns a row even for unsupported kinds, so this only happens when no fields
        // were passed.
        if (rows.Count == 0)
        {
            var empty = Label.New("No fillable fields were found.");
            empty.Halign = Align.Start;
            empty.AddCssClass("muted");
            fieldsBox.Append(empty);
        }

        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetChild(fieldsBox);
        outer.Append(scroll);

        var buttons = GalvorixDialogs.ButtonRow();
        buttons.Append(GalvorixDialogs.ModalButton("Cancel", primary: false, () => Finish(null)));
        // The widgets are read at click time, so any typing or toggling done before Apply is
        // included.
        buttons.Append(GalvorixDialogs.ModalButton("Apply", primary: true, () =>
        {
            var values = Collect(rows);
            Finish(values);
        }));
        outer.Append(buttons);

        dialog.SetChild(outer);
        // Returning false lets the window close. Closing from the title bar therefore resolves the
        // task with null.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(null);
            return false;
        };
        dialog.Present();

        return tcs.Task;

        void Finish(IReadOnlyList<FormFieldEdit>? result)
        {
            // The result is set before Close. The close handler's TrySetResult(null) then does
            // nothing, so Apply's values are not overwritten.
            tcs.TrySetResult(result);
            dialog.Close();
        }
    }

    /// <summary>
    /// Appends the row's wrapper to parent and returns the row. Read-only fields still get their
    /// widgets, but disabled.
    /// </summary>
    private static FieldRow BuildRow(Box parent, FormFieldInfo field, FormFieldEdit? prior)
    {
        var wrapper = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 4);
        wrapper.MarginBottom = 14;

        var labelText = DisplayName(field) + (field.ReadOnly ? "  (read-only)" : "");
        var label = Label.New(labelText);
        label.Halign = Align.Start;
        label.AddCssClass("muted");
        wrapper.Append(label);

        FieldRow row;
        switch (field.Kind)
        {
            case FormFieldKind.CheckBox:
                {
                    var check = CheckButton.NewWithLabel("Checked");
                    // A prior edit's value wins. Otherwise the box shows the document's current
                    // state.
                    check.Active = prior?.BoolValue ?? field.CurrentChecked;
                    check.Sensitive = !field.ReadOnly;
                    wrapper.Append(check);
                    row = new FieldRow { Info = field, CheckButton = check };
                    break;
                }
            // This must precede the plain Combo case below, which would otherwise match editable
            // combos as well.
            case FormFieldKind.Combo when field.EditableCombo:
                {
                    var current = prior?.StringValue ?? field.CurrentExport;
                    var entry = new Entry { Hexpand = true };
                    // Shows the matching option's label when the stored export has one, else the
                    // raw value. With options {Label "Yes", Export "Y"}, "Y" shows "Yes" and
                    // "Maybe" shows "Maybe".
                    entry.SetText(LabelForExport(field.Options, current) ?? current ?? string.Empty);
                    entry.Sensitive = !field.ReadOnly;
                    wrapper.Append(entry);
                    row = new FieldRow { Info = field, EditableComboEntry = entry };
                    break;
                }
            case FormFieldKind.List:
            case FormFieldKind.Combo:
            case FormFieldKind.Radio:
                {
                    var options = field.Options ?? Array.Empty<FieldOption>();
                    var dropdown = DropDown.NewFromStrings(options.Select(o => o.Label).ToArray());
                    dropdown.Hexpand = true;
                    // A dropdown with no options is disabled, because there would be nothing to
                    // pick.
                    dropdown.Sensitive = !field.ReadOnly && options.Count > 0;
                    var current = prior?.StringValue ?? field.CurrentExport;
                    // When no option's export matches (or the value is null/empty), nothing is
                    // selected, and Apply then writes the value back unchanged.
                    var index = IndexOfExport(options, current);
                    // uint.MaxValue is GTK's invalid-position value, which leaves the dropdown
                    // with nothing selected.
                    dropdown.Selected = index >= 0 ? (uint)index : uint.MaxValue;
                    wrapper.Append(dropdown);
                    row = new FieldRow { Info = field, Dropdown = dropdown, ChoiceOptions = options, ChoiceValue = current };
                    break;
                }
            case FormFieldKind.Text:
                {
                    var entry = new Entry { Hexpand = true };
                    entry.SetText(prior?.StringValue ?? field.CurrentText ?? string.Empty);
                    entry.Sensitive = !field.ReadOnly;
                    wrapper.Append(entry);
                    row = new FieldRow { Info = field, TextEntry = entry };
                    break;
                }
            default:
                {
                    var unsupported = Label.New("This field type can't be edited here.");
                    unsupported.Halign = Align.Start;
                    unsupported.AddCssClass("muted");
                    wrapper.Append(unsupported);
                    // Only Info is set here, and Collect's switch has no case for these kinds, so
                    // unsupported fields add no edit.
                    row = new FieldRow { Info = field };
                    break;
                }
        }

        parent.Append(wrapper);
        return row;
    }

    /// <summary>
    /// Produces at most one edit per row, in field order. Read-only rows are skipped entirely, so
    /// they never appear in the result.
    /// </summary>
    private static IReadOnlyList<FormFieldEdit> Collect(IReadOnlyList<FieldRow> rows)
    {
        var edits = new List<FormFieldEdit>();
        foreach (var row in rows)
        {
            if (row.Info.ReadOnly)
                continue;
            var field = row.Info;
            switch (field.Kind)
            {
                case FormFieldKind.Text:
                    if (row.TextEntry != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.Text,
                            StringValue = row.TextEntry.GetText() ?? string.Empty
                        });
                    }
                    break;
                case FormFieldKind.CheckBox:
                    if (row.CheckButton != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.CheckBox,
                            BoolValue = row.CheckButton.Active
                        });
                    }
                    break;
                case FormFieldKind.Combo:
                    // An editable combo's free text is mapped to an export when it names an
                    // option. Otherwise it is kept as typed.
                    if (row.EditableComboEntry != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.Combo,
                            StringValue = ExportForLabelOrRaw(field.Options, row.EditableComboEntry.GetText() ?? string.Empty)
                        });
                    }
                    else if (row.Dropdown != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.Combo,
                            StringValue = SelectedExport(row)
                        });
                    }
                    break;
                case FormFieldKind.List:
                    if (row.Dropdown != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.List,
                            StringValue = SelectedExport(row)
                        });
                    }
                    break;
                case FormFieldKind.Radio:
                    if (row.Dropdown != null)
                    {
                        edits.Add(new FormFieldEdit
                        {
                            Name = field.Name,
                            Kind = FormFieldKind.Radio,
                            StringValue = SelectedExport(row)
                        });
                    }
                    break;
            }
        }
        return edits;
    }

    /// <summary>
    /// Returns an empty string for rows without a dropdown.
    /// </summary>
    private static string SelectedExport(FieldRow row)
    {
        if (row.Dropdown == null)
            return string.Empty;
        // Casting the unsigned selection to int turns GTK's "no selection" sentinel (all bits set)
        // into -1, which the range check rejects, giving the value the row was shown with.
        var selected = (int)row.Dropdown.Selected;
        return selected >= 0 && selected < row.ChoiceOptions.Count
            ? row.ChoiceOptions[selected].Export
            : row.ChoiceValue ?? string.Empty;
    }

    /// <summary>
    /// A name that is null, empty or only whitespace is shown with a placeholder label.
    /// </summary>
    private static string DisplayName(FormFieldInfo field)
        => string.IsNullOrWhiteSpace(field.Name) ? "(unnamed field)" : field.Name;

    /// <summary>
    /// Returns the first option whose export matches exactly, or -1 for a null or empty export or
    /// when nothing matches.
    /// </summary>
    private static int IndexOfExport(IReadOnlyList<FieldOption> options, string? export)
    {
        if (string.IsNullOrEmpty(export))
            return -1;
        for (var i = 0; i < options.Count; i++)
        {
            if (string.Equals(options[i].Export, export, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Null means no option carries this export, and the caller then shows the raw value instead.
    /// </summary>
    private static string? LabelForExport(IReadOnlyList<FieldOption> options, string? export)
    {
        if (string.IsNullOrEmpty(export))
            return null;
        foreach (var option in options)
        {
            if (string.Equals(option.Export, export, StringComparison.Ordinal))
                return option.Label;
        }
        return null;
    }

    /// <summary>
    /// Labels are checked across all options before exports, so a label match wins. With {Label
    /// "B", Export "1"} and {Label "C", Export "B"}, typing "B" gives "1". Empty input gives empty,
    /// and unknown text is returned unchanged.
    /// </summary>
    private static string ExportForLabelOrRaw(IReadOnlyList<FieldOption> options, string typed)
    {
        if (string.IsNullOrEmpty(typed))
            return string.Empty;
        foreach (var option in options)
        {
            if (string.Equals(option.Label, typed, StringComparison.Ordinal))
                return option.Export;
        }
        foreach (var option in options)
        {
            if (string.Equals(option.Export, typed, StringComparison.Ordinal))
                return option.Export;
        }
        return typed;
    }
}
