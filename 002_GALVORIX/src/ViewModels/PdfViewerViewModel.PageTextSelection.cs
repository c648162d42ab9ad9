using System;
using System.Collections.Generic;
using System.Linq;
using GALVORIX.Services.Pdf;

using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
    /// <summary>
    /// Selects the words dragged over between the two points on one page.
    /// Returns whether anything ended up selected.
    /// </summary>
    public bool SelectPageText(
        int pageIndex,
        PointD press,
        PointD pointer,
        double slack)
    {
        var layer = CachedTextLayer(pageIndex);
        if (layer is null) { ClearPageTextSelection(); return false; }
        // Only the target page gets its real layer; every other page gets the empty layer, so the
        // drag can never pick up words from another page.
        var selection = Galvorix.Core.Marks.TextBlockSelection.Drag(
            [.. Enumerable.Range(0, PageCount).Select(
                i => i == pageIndex ? layer : (ITextLayer)TextLayer.Empty)],
            pageIndex, press, pageIndex, pointer);
        // A drag that starts and ends clear of every selected word box, by more than slack, is
        // treated as no selection at all.
        if (selection is not null
            && !Galvorix.Core.Marks.TextBlockSelection.DragTouches(
                [.. selection.Segments.Select(s => s.Bounds)],
                press, pointer, slack))
            selection = null;
        // The selection is replaced even when it becomes null, so an earlier marking never
        // outlives a failed drag.
        _pageTextSelection = selection;
        RaiseRepaint();
        return selection is not null;
    }

    internal void SayStatus(string text) => StatusText = text;

    /// <summary>
    /// Drop the marking, if any, and tell every page to draw without it.
    /// </summary>
    public void ClearPageTextSelection()
    {
        // Returning early skips a repaint when nothing was marked.
        if (_pageTextSelection is null) return;
        _pageTextSelection = null;
        RaiseRepaint();
    }

    /// <summary>Normalised rectangles for a selection on one page.</summary>
    public IReadOnlyList<NormRect> PageTextSelectionBoxes(int pageIndex)
    {
        // With no selection, every page gets an empty list rather than null.
        if (_pageTextSelection is not { } selection) return Array.Empty<NormRect>();
        var box = PageBoxOf(pageIndex);
        // Only segments on the asked page are converted, using that page's own box.
        return [.. selection.Segments.Where(s => s.PageIndex == pageIndex)
            .Select(s => NativeMarks.FromUserRect(s.Bounds, box))
            .Select(r => new NormRect(r.Item1, r.Item2, r.Item3, r.Item4))];
    }

    /// <summary>The colour swatches offered wherever a colour is picked.</summary>
    public static readonly uint[] AnnotationPalette =
    [
        0xFFFFD60A, 0xFF1A1A1A, 0xFFED4545, 0xFF338CF2, 0xFF4DC773,
    ];

    /// <summary>The key with the most votes, or null when there are none.</summary>
    internal static string? MostVoted(Dictionary<string, int> votes)
        => votes.Count == 0 ? null : votes.OrderByDescending(v => v.Value).First().Key;

    /// <summary>
    /// Values outside 0 to 1 are clamped first; midpoints round up, so 0.5 gives 128 rather than
    /// 127.
    /// </summary>
    internal static byte ToByte(double v)
        => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);

    /// <summary>Resolves an indirect reference to the object it points at.</summary>
    internal static PdfSharp.Pdf.PdfItem? Deref(PdfSharp.Pdf.PdfItem? item)
        => item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;

    static void AddHeld(Dictionary<int, List<RectD>> held, int page, RectD r)
    {
        // The list is created on the first rectangle for a page and reused after that.
        if (!held.TryGetValue(page, out var rects)) held[page] = rects = [];
        rects.Add(r);
    }

    /// <summary>
    /// Matching is by reference, so an equal but separate group still counts as not being edited.
    /// </summary>
    bool IsNotBeingEdited(PlacedTextGroup group)
        => _editor is null || !ReferenceEquals(group, _editor.Original);

    /// <summary>
    /// The result of a rename: whether it was accepted, whether anything
    /// changed, and an optional message for the user.
    /// </summary>
    public readonly record struct RenameOutcome(bool Accepted, bool Changed, string? Message)
    {
        /// <summary>
        /// Unchanged is accepted but changed nothing; Rejected alone carries a message.
        /// </summary>
        public static RenameOutcome Renamed => new(true, true, null);
        public static RenameOutcome Unchanged => new(true, false, null);
        public static RenameOutcome Rejected(string message) => new(false, false, message);
    }

    private sealed record PreparedDocument(
        GALVORIX.Services.Pdf.StampOverlays.Adopted Stamps,
        PdfRenderService.Prepared Renderer,
        WorkingBytesModel Model,
        List<(PdfOverlay overlay, int pageIndex)> Marks,
        IReadOnlyList<FormFieldInfo> FormFields,
        DigitalSignatureFacts Signature,
        int? SearchPages,
        HistoryFacts History)
    {
        /// <summary>
        /// The working bytes are the renderer's bytes, so both always refer to the same array.
        /// </summary>
        public byte[] WorkingBytes => Renderer.Bytes;
    }

    /// <summary>A normalised rectangle (0-1) – view-layer neutral.</summary>
    public readonly record struct NormRect(double X, double Y, double Width, double Height);

    /// <summary>
    /// Text picked for editing: its words, bounds and wording on a page,
    /// with the font details needed to draw a replacement.
    /// </summary>
    public sealed partial record TextEditSelection(
        IReadOnlyList<PdfWordService.WordBox> Words,
        NormRect Bbox,
        string Text,
        bool IsLine,
        double FontPts = 0,
        bool IsBold = false,
        double BaselineYNorm = 0,
        PdfWordService.PdfFontClass FontClass = PdfWordService.PdfFontClass.Sans,
        bool IsItalic = false,
        int PageIndex = 0,
        string? FontName = null,
        string? InkHex = null,
        Galvorix.Core.Marks.TextEditScope Scope = default);
}
