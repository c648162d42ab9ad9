using System;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

/// <summary>
/// Editing a placed note after the fact: its wording, and a corner resize that scales its text
/// with the box.
/// </summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>True when the selected mark is a note whose box is laid out around its text, so a
    /// resize rescales the text instead of stretching the box.</summary>
    public bool IsSelectedNoteLaidOut =>
        SelectedOverlay is { Kind: OverlayKind.TextNote } o && !string.IsNullOrEmpty(o.NoteText);

    /// <summary>The selected note's text height as a fraction of its page height; 0 when no note
    /// is selected.</summary>
    public double SelectedNoteFontFraction => SelectedOverlay?.NoteFontFraction ?? 0;

    /// <summary>
    /// A corner drag on a laid-out note: the text scales from its size at the press by how much the
    /// box grew, the box is laid out again at the dragged width, and the edge opposite the grabbed
    /// corner stays put (<paramref name="fromLeft"/>/<paramref name="fromTop"/>: the grabbed corner
    /// is on the left/top).
    /// </summary>
    public void ResizeSelectedNote(double startFraction, double startW, double startH,
        double x, double y, double w, double h, bool fromLeft, bool fromTop)
    {
        if (SelectedOverlay is not { } o || !IsSelectedNoteLaidOut) return;
        var (pageW, pageH) = PageSizePoints(o.PageIndex);
        if (pageW <= 0 || pageH <= 0) return;
        double fraction = NoteGeometry.ClampNoteFontFraction(
            startFraction * NoteGeometry.NoteResizeScale(startW, startH, w, h), pageH);
        NoteGeometry.NoteBox box = NoteGeometry.Measure(o.NoteText, fraction, w, pageW, pageH, o.NoteFace);
        o.NoteFontFraction = box.FontFraction;
        o.NoteDisplayText = box.DisplayText;
        o.NoteUserSized = true;
        UpdateSelectedOverlayRect(
            fromLeft ? x + w - box.WidthFraction : x,
            fromTop ? y + h - box.HeightFraction : y,
            box.WidthFraction, box.HeightFraction);
    }

    /// <summary>
    /// Asks for a note's new wording and lays it out again in place, as one undo step. A cancelled
    /// or blank answer, or the same text, changes nothing.
    /// </summary>
    public async Task EditTextNoteAsync(PdfOverlay note)
    {
        if (note is null || !HasDocument) return;
        Func<string?, Task<string?>>? provider = note.IsText ? TextItemProvider : TextNoteProvider;
        if (provider is null) return;
        string? text = await provider(note.NoteText).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(text) || string.Equals(text, note.NoteText, StringComparison.Ordinal)) return;
        // The note may have been deleted or the document left while the prompt was open.
        if (!_overlays.All.Contains(note)) return;
        var (pageW, pageH) = PageSizePoints(note.PageIndex);
        if (pageW <= 0 || pageH <= 0) return;
        SelectOverlay(note);
        BeginSelectedOverlayMutation();
        note.NoteText = text;
        if (note.Kind == OverlayKind.TextEdit)
        {
            // A replacement keeps its box over the cover; only its lines are wrapped again.
            note.NoteDisplayText = NativeMarks.DisplayLines(text,
                NativeMarks.FontOf(note.NoteFace, note.NoteFontFraction * pageH, PlacedTextFonts.MarkCatalog),
                note.Width * pageW);
        }
        else
        {
            // A box the user sized keeps its width; otherwise the box fits the new text.
            NoteGeometry.NoteBox box = NoteGeometry.Measure(text, note.NoteFontFraction,
                note.NoteUserSized ? note.Width : 0, pageW, pageH, note.NoteFace);
            note.NoteFontFraction = box.FontFraction;
            note.NoteDisplayText = box.DisplayText;
            UpdateSelectedOverlayRect(note.X, note.Y, box.WidthFraction, box.HeightFraction);
        }
        EndSelectedOverlayMutation();
        RaiseRepaint();
    }
}
