/*
 * Builds a WPF dialog body that shows one editor row per PDF form field and turns the user's
 * entries into edit records. The constructor calls BuildRows, which picks an editor control for
 * each field kind and seeds it from the last prior edit with that field name, or else from the
 * field's current value. Each field is stored in _rows as a FieldRow pairing it with its control.
 * Apply_Click walks _rows, reads each editable control back into a FormFieldEdit, stores the list
 * in Edits and completes Host with true; Cancel_Click completes it with false. Combo and list
 * items are OptionItem wrappers, so the label is shown while the export string is what gets read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Views
{
    /// <summary>
    /// Interactive fill-in-the-blanks dialog for a PDF's form fields. One row per <see cref="FormFieldInfo"/>,
    /// pre-filled from the field's current value or an edit already made, which the user can then adjust.
    /// Apply collects the entries of the editable fields and closes with the resulting
    /// <see cref="FormFieldEdit"/>s; Cancel closes with nothing.
    /// </summary>
    public partial class FormFillView : UserControl, ISheetContent
    {
        /// <summary>
        /// Set from outside the view; while it is null, Apply still fills Edits but nothing is
        /// completed.
        /// </summary>
        public ModalOverlayHost Host { get; set; }

        /// <summary>The edits for the editable fields. Empty when cancelled or nothing was set.</summary>
        public IReadOnlyList<FormFieldEdit> Edits { get; private set; } = Array.Empty<FormFieldEdit>();

        /// <summary>
        /// Filled once by BuildRows in field order and read back by Apply_Click; rows for
        /// unsupported kinds carry only Info.
        /// </summary>
        private readonly List<FieldRow> _rows = new();

        public FormFillView(IReadOnlyList<FormFieldInfo> fields, IReadOnlyList<FormFieldEdit> existingEdits)
        {
            InitializeComponent();
            // Null inputs are treated as empty lists, so a null field list shows only the "No
            // fillable fields" message.
            BuildRows(fields ?? Array.Empty<FormFieldInfo>(), existingEdits ?? Array.Empty<FormFieldEdit>());
        }

        public Control InitialFocus => null;

        public bool OnDefaultAction() => false;

        public bool OnCancelRequested() => true;

        private void BuildRows(IReadOnlyList<FormFieldInfo> fields, IReadOnlyList<FormFieldEdit> existingEdits)
        {
            // Groups by name first so duplicate names don't make ToDictionary throw; the later
            // edit wins, e.g. edits A="x" then A="y" map A to "y". Names are compared ordinally,
            // so case matters.
            var edits = existingEdits
                .GroupBy(e => e.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

            // FindResource throws if a key can't be resolved, so these brush resources must be
            // reachable from this control.
            var body = (Brush)FindResource("GalvorixTextMutedBrush");
            var fore = (Brush)FindResource("GalvorixTextPrimaryBrush");
            var surface = (Brush)FindResource("GalvorixSurfaceBrush");
            var soft = (Brush)FindResource("GalvorixSoftBorderBrush");
            var accent = (Brush)FindResource("GalvorixAccentBrush");

            // Counts only radio fields, giving each one its own GroupName ("radio_0", "radio_1",
            // ...) so buttons from different fields don't uncheck one another.
            var radioIndex = 0;
            foreach (var field in fields)
            {
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                var label = new TextBlock
                {
                    Text = DisplayName(field) + (field.Required ? " *" : "") + (field.ReadOnly ? "  (read-only)" : ""),
                    Foreground = body,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 4),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                row.Children.Add(label);

                // existing stays null when there is no prior edit, and every editor below then
                // falls back to the field's current value through ??.
                edits.TryGetValue(field.Name, out var existing);
                FieldRow fieldRow;
                switch (field.Kind)
                {
                    case FormFieldKind.CheckBox:
                    {
                        var editor = new CheckBox { Content = "Checked", Foreground = fore, IsEnabled = !field.ReadOnly,
                                                    IsChecked = existing?.BoolValue ?? field.CurrentChecked };
                        row.Children.Add(editor);
                        fieldRow = new FieldRow { Info = field, CheckEditor = editor };
                        break;
                    }
                    case FormFieldKind.Combo:
                    {
                        // Disabled when read-only, or when it is neither editable nor has any
                        // options, since there would be nothing to pick.
                        var editor = new ComboBox { IsEnabled = !field.ReadOnly && (field.EditableCombo || field.Options.Count > 0), IsEditable = field.EditableCombo,
                                                    Foreground = Brushes.Black, MinHeight = 30 };
                        foreach (var option in field.Options)
                        {
                            editor.Items.Add(new OptionItem(option));
                        }
                        // The prior string edit takes precedence over the field's current text.
                        SelectComboExport(editor, existing?.StringValue ?? field.CurrentText, field.EditableCombo);
                        row.Children.Add(editor);
                        fieldRow = new FieldRow { Info = field, ChoiceEditor = editor };
                        break;
                    }
                    case FormFieldKind.List:
                    {
                        // Extended mode lets multi-select fields take several items with Ctrl or
                        // Shift.
                        var editor = new ListBox { IsEnabled = !field.ReadOnly && field.Options.Count > 0,
                                                   SelectionMode = field.MultiSelect ? SelectionMode.Extended : SelectionMode.Single,
                                                   Foreground = Brushes.Black, Background = Brushes.White, MaxHeight = 120 };
                        foreach (var option in field.Options)
                        {
                            editor.Items.Add(new OptionItem(option));
                        }
                        // Seeding order for multi-select is prior StringValues, then
                        // CurrentValues; otherwise, even for multi-select, a single value is
                        // matched.
                        if (field.MultiSelect && existing?.StringValues is { Count: > 0 } existingMulti)
                        {
                            SelectListExports(editor, existingMulti);
                        }
                        else if (field.MultiSelect && field.CurrentValues is { Count: > 0 } currentMulti)
                        {
                            SelectListExports(editor, currentMulti);
                        }
                        else
                        {
                            SelectListExport(editor, existing?.StringValue ?? field.CurrentText);
                        }
                        if (field.MultiSelect)
                        {
                            var hint = new TextBlock { Text = "Select one or more.", Foreground = body, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
                            row.Children.Add(editor);
                            row.Children.Add(hint);
                        }
                        else
                        {
                            row.Children.Add(editor);
                        }
                        fieldRow = new FieldRow { Info = field, ListEditor = editor };
                        break;
                    }
                    case FormFieldKind.Radio:
                    {
                        // The post-increment uses the index before advancing it, so the first
                        // radio field gets "radio_0".
                        var groupName = "radio_" + radioIndex++;
                        var buttons = new List<RadioButton>(field.Options.Count);
                        // Compared ordinally with each option's export; if nothing matches, no
                        // button starts checked.
                        var selected = existing?.StringValue ?? field.CurrentText;
                        foreach (var option in field.Options)
                        {
                            var button = new RadioButton { Content = option.Label, Foreground = fore, GroupName = groupName,
                                                           IsEnabled = !field.ReadOnly, Margin = new Thickness(0, 2, 0, 2),
                                                           Tag = option.Export,
                                                           IsChecked = string.Equals(option.Export, selected, StringComparison.Ordinal) };
                            buttons.Add(button);
                            row.Children.Add(button);
                        }
                        fieldRow = new FieldRow { Info = field, RadioButtons = buttons };
                        break;
                    }
                    case FormFieldKind.Text:
                    {
                        var editor = new TextBox { Text = existing?.StringValue ?? field.CurrentText, Foreground = fore, Background = surface,
                                                   CaretBrush = accent, BorderBrush = soft, BorderThickness = new Thickness(1),
                                                   Padding = new Thickness(8, 6, 8, 6), FontSize = 14,
                                                   IsReadOnly = field.ReadOnly,
                                                   MaxLength = field.MaxLength > 0 ? field.MaxLength : 0,
                                                   AcceptsReturn = field.IsMultiline,
                                                   TextWrapping = field.IsMultiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                                                   VerticalScrollBarVisibility = field.IsMultiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden };
                        row.Children.Add(editor);
                        fieldRow = new FieldRow { Info = field, TextEditor = editor };
                        break;
                    }
                    default:
                    {
                        // Unknown kinds still get a row, but with no editor, and Apply_Click emits
                        // nothing for them.
                        var note = new TextBlock { Text = "This field type can't be edited here.", Foreground = body, FontSize = 12, FontStyle = FontStyles.Italic };
                        row.Children.Add(note);
                        fieldRow = new FieldRow { Info = field };
                        break;
                    }
                }
                // Every field adds a row, so the empty-state message below appears only when there
                // are no fields at all.
                _rows.Add(fieldRow);
                FieldsPanel.Children.Add(row);
            }

            if (_rows.Count == 0)
            {
                FieldsPanel.Children.Add(new TextBlock { Text = "No fillable fields were found.", Foreground = body, FontSize = 13 });
            }
        }

        private static void SelectComboExport(ComboBox combo, string export, bool editable)
        {
            // A null or empty value leaves the combo with no selection and its text untouched.
            if (string.IsNullOrEmpty(export)) return;
            foreach (var item in combo.Items)
            {
                if (item is OptionItem oi && string.Equals(oi.Option.Export, export, StringComparison.Ordinal))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // An unmatched value survives only for editable combos, where it is shown as typed
            // text; otherwise it is dropped.
            if (editable) combo.Text = export; // custom entry not among the listed options
        }

        private static void SelectListExport(ListBox list, string export)
        {
            // Same ordinal export match as the combo case, but with no typed-text fallback.
            if (string.IsNullOrEmpty(export)) return;
            foreach (var item in list.Items)
            {
                if (item is OptionItem oi && string.Equals(oi.Option.Export, export, StringComparison.Ordinal))
                {
                    list.SelectedItem = item;
                    return;
                }
            }
        }

        private static void SelectListExports(ListBox list, IReadOnlyList<string> exports)
        {
            // Adds every item whose export is in the set; duplicate exports collapse, and if none
            // match nothing is selected.
            var wanted = new HashSet<string>(exports, StringComparer.Ordinal);
            foreach (var item in list.Items)
            {
                if (item is OptionItem oi && wanted.Contains(oi.Option.Export))
                {
                    list.SelectedItems.Add(item);
                }
            }
        }

        private static string DisplayName(FormFieldInfo field)
        {
            // Prefers the trimmed user label, then the raw Name, then a placeholder.
            if (!string.IsNullOrWhiteSpace(field.UserLabel)) return field.UserLabel.Trim();
            if (!string.IsNullOrWhiteSpace(field.Name)) return field.Name;
            return "(unnamed field)";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var edits = new List<FormFieldEdit>();
            foreach (var row in _rows)
            {
                // Read-only fields never produce edits, even though their editors display values.
                if (row.Info.ReadOnly) continue;
                switch (row.Info.Kind)
                {
                    case FormFieldKind.Text:
                        // continue here skips to the next row, not just out of the switch.
                        if (row.TextEditor is null) continue;
                        // Text fields always yield an edit, so clearing a box commits an empty
                        // string; a null Text becomes empty too.
                        edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.Text, StringValue = row.TextEditor.Text ?? string.Empty });
                        break;
                    case FormFieldKind.CheckBox:
                        if (row.CheckEditor is null) continue;
                        // An indeterminate (null) check state is committed as false.
                        edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.CheckBox, BoolValue = row.CheckEditor.IsChecked ?? false });
                        break;
                    case FormFieldKind.Combo:
                    {
                        if (row.ChoiceEditor is null) continue;
                        var selected = row.ChoiceEditor.SelectedItem as OptionItem;
                        // Precedence is the selected item's export, then typed text for editable
                        // combos, then empty; e.g. an editable combo with "Other" typed and
                        // nothing selected commits "Other".
                        var export = selected != null ? selected.Option.Export :
                                     (row.Info.EditableCombo ? row.ChoiceEditor.Text ?? string.Empty : string.Empty);
                        if (string.IsNullOrEmpty(export)) continue;
                        edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.Combo, StringValue = export });
                        break;
                    }
                    case FormFieldKind.List:
                    {
                        if (row.ListEditor is null) continue;
                        if (row.Info.MultiSelect)
                        {
                            // Exports are taken in SelectedItems order and empty ones are dropped;
                            // the first also fills StringValue.
                            var exports = row.ListEditor.SelectedItems.OfType<OptionItem>()
                                .Select(static oi => oi.Option.Export).Where(static s => !string.IsNullOrEmpty(s)).ToList();
                            if (exports.Count == 0) continue;
                            edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.List,
                                                          StringValue = exports[0], StringValues = exports });
                        }
                        else
                        {
                            var selected = row.ListEditor.SelectedItem as OptionItem;
                            // With nothing selected no edit is made, so deselecting cannot clear a
                            // stored value.
                            if (selected is null) continue;
                            edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.List, StringValue = selected.Option.Export });
                        }
                        break;
                    }
                    case FormFieldKind.Radio:
                        if (row.RadioButtons is null) continue;
                        {
                            // Takes the Tag of the first checked button; with none checked, no
                            // edit is emitted.
                            var export = (row.RadioButtons.FirstOrDefault(static b => b.IsChecked == true))?.Tag as string;
                            if (string.IsNullOrEmpty(export)) continue;
                            edits.Add(new FormFieldEdit { Name = row.Info.Name, Kind = FormFieldKind.Radio, StringValue = export });
                        }
                        break;
                }
            }

            // Replaced even when the list is empty, which happens when every row was skipped.
            Edits = edits;
            Host?.Complete(true);
        }

        /// <summary>
        /// Leaves Edits unchanged, so it stays empty unless Apply ran earlier.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Host?.Complete(false);

        /// <summary>One form-field row: the source <see cref="FormFieldInfo"/> and its live editor control.</summary>
        private sealed class FieldRow
        {
            /// <summary>
            /// At most one editor property is set, matching Info.Kind; unsupported kinds leave all
            /// of them null.
            /// </summary>
            public FormFieldInfo Info { get; init; }
            public TextBox TextEditor { get; init; }
            public CheckBox CheckEditor { get; init; }
            public ComboBox ChoiceEditor { get; init; }
            public ListBox ListEditor { get; init; }
            public List<RadioButton> RadioButtons { get; init; }
        }

        /// <summary>Combo/list entries display the on-screen label but commit the export string.</summary>
        private sealed class OptionItem
        {
            public FormFieldOption Option { get; }
            public OptionItem(FormFieldOption option) => Option = option;
            /// <summary>
            /// ComboBox and ListBox show an item's ToString when no template is set, so the label
            /// is displayed while Option keeps the export.
            /// </summary>
            public override string ToString() => Option.Label;
        }
    }
}
