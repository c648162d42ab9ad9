// GalvorixPdfView — the document viewer, GTK4.
//
// This part holds the tool strip's own cells: a cell that picks a tool, the Image and Replace
// actions, the pressed state of the cells with the hint strip beside them, and whether that hint
// is cut off.

using System.Windows.Input;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using Gtk;

namespace GALVORIX.Gtk;

internal sealed partial class GalvorixPdfView : global::Gtk.Box
{
    /// <summary>A tool cell: the same face as an action cell, running the tool's command on
    /// click and marked pressed while its tool is the active one.</summary>
    private Button AddCell(Box cluster, ToolbarGlyph glyph, string title, string tooltip, ICommand command, ViewerTool tool)
    {
        var button = AddActionCell(cluster, glyph, title, tooltip, () => command.Execute(null));
        // AddActionCell's glyph is the icon it registered last.
        _toolCells.Add((button, _icons[^1], tool));
        return button;
    }

    /// <summary>The Image cell: pick pictures and place them on the page.</summary>
    private void InsertImage() => _vm.InsertImageCommand.Execute(null);

    /// <summary>The Replace action: draw a new signature and put it in place of the selected one.</summary>
    private void InsertSignature() => _ = _vm.ReplaceSelectedSignatureAsync();

    /// <summary>Marks the cell of the active tool pressed, and puts that tool's hint in the strip
    /// (its full text also as the strip's tooltip).</summary>
    private void RefreshToolChrome()
    {
        foreach (var (cell, icon, tool) in _toolCells)
        {
            bool active = _vm.Tool == tool && _vm.HasDocument;
            if (active)
                cell.AddCssClass("tool-cell-active");
            else
                cell.RemoveCssClass("tool-cell-active");
            icon.SetOnAccent(active);
        }
        if (_hintLabel is { } hint)
        {
            string text = ToolHint(_vm.Tool);
            hint.SetText(text);
            hint.TooltipText = text;
        }
        RefreshPenRow();
    }

    /// <summary>Whether the hint strip cuts its text off: the text on one line is wider than the
    /// lines the strip shows at its width.</summary>
    private bool HintClipped()
    {
        if (_hintLabel is not { } hint || hint.GetWidth() <= 0)
            return false;
        var layout = hint.CreatePangoLayout(hint.GetText());
        layout.GetPixelSize(out int width, out _);
        return width > hint.GetWidth() * System.Math.Max(1, hint.Lines);
    }
}
