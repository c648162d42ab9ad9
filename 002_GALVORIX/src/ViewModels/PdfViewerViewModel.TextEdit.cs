using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galvorix.Core.Marks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

/// <summary>
/// The Edit Text tool's held selection: the word a click picked, grown to its line on request,
/// with the font details a replacement is drawn in.
/// </summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>The open text edit selection; null when none is open.</summary>
    public TextEditSelection? EditTextSelection => _editSelection;

    /// <summary>The point size the editor chose for the next commit; null leaves the size to the
    /// selection.</summary>
    public double? TextEditFontSizePts { get; set; }

    /// <summary>The height in points of the page the selection is on (the current page when none is
    /// open).</summary>
    public double PageHeightPoints => PageSizePoints(_editSelection?.PageIndex ?? _pageIndex).Height;

    /// <summary>Closes the open text edit selection.</summary>
    public void ClearTextEditSelection()
    {
        TextEditFontSizePts = null;
        if (_editSelection is null) return;
        _editSelection = null;
        OnPropertyChanged(nameof(EditTextSelection));
        RaiseRepaint();
    }

    /// <summary>
    /// Opens an edit selection on the word under (nx, ny), page-normalized; null, with nothing
    /// held, when no word is there or the document changed while the words were read.
    /// </summary>
    public async Task<TextEditSelection?> SelectWordAtAsync(int pageIndex, double nx, double ny)
    {
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount) return null;
        var bytes = _renderer.CurrentBytes;
        IReadOnlyList<PdfWordService.WordBox> words;
        try { words = await _words.GetWordsAsync(pageIndex); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("pdf", $"edit_text_words_failed page={pageIndex}", ex); words = []; }
        // The read is awaited, so the document may have changed under it.
        if (bytes != _renderer.CurrentBytes) return null;
        ForgetHeldTextEdit();
        var hit = words.Where(w => !string.IsNullOrWhiteSpace(w.Text)
            && nx >= w.Rect.X && nx <= w.Rect.X + w.Rect.W && ny >= w.Rect.Y && ny <= w.Rect.Y + w.Rect.H).ToList();
        if (hit.Count == 0) return null;
        _editSelection = SelectionOf([hit[0]], pageIndex, isLine: false, TextEditScope.Word);
        AnchorTextEdit(pageIndex, _editSelection.Bbox);
        OnPropertyChanged(nameof(EditTextSelection));
        RaiseRepaint();
        return _editSelection;
    }

    /// <summary>
    /// Grows the open word selection to the whole text line it sits on; null when nothing is
    /// open or the document changed meanwhile. A line selection is returned as it is.
    /// </summary>
    public async Task<TextEditSelection?> ExpandTextEditSelectionToLineAsync()
    {
        TextEditSelection? held = _editSelection;
        if (held is null || held.Words.Count == 0) return null;
        if (held.IsLine) return held;
        IReadOnlyList<PdfWordService.WordBox> words;
        try { words = await _words.GetWordsAsync(held.PageIndex); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("pdf", $"edit_text_line_failed page={held.PageIndex}", ex); return null; }
        // Another selection opened, or this one closed, while the words were read.
        if (!ReferenceEquals(held, _editSelection)) return null;
        int line = held.Words[0].LineIndex;
        var lineWords = words.Where(w => w.LineIndex == line && !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.Rect.X).ToList();
        if (lineWords.Count == 0) return null;
        _editSelection = SelectionOf(lineWords, held.PageIndex, isLine: true, TextEditScope.Line);
        AnchorTextEdit(held.PageIndex, _editSelection.Bbox);
        OnPropertyChanged(nameof(EditTextSelection));
        RaiseRepaint();
        return _editSelection;
    }

    /// <summary>A selection over the given words, in reading order: their joint edit box, their
    /// text, and the median size and baseline and majority style of their letters.</summary>
    private TextEditSelection SelectionOf(List<PdfWordService.WordBox> words, int pageIndex, bool isLine, TextEditScope scope)
    {
        double left = words.Min(w => w.EditBox.X), top = words.Min(w => w.EditBox.Y);
        double right = words.Max(w => w.EditBox.X + w.EditBox.W), bottom = words.Max(w => w.EditBox.Y + w.EditBox.H);
        var box = new NormRect(left, top, right - left, bottom - top);
        List<double> sizes = [.. words.Where(w => w.PointSizePts > 0).Select(w => w.PointSizePts).OrderBy(s => s)];
        List<double> baselines = [.. words.Where(w => w.BaselineYNorm > 0).Select(w => w.BaselineYNorm).OrderBy(b => b)];
        int styleLetters = words.Sum(w => w.StyleLetterCount);
        // The same strict-majority vote a single word takes, over all the letters.
        var fontClass = styleLetters <= 0 ? PdfWordService.PdfFontClass.Sans
            : words.Sum(w => w.MonoLetterCount) * 2 > styleLetters ? PdfWordService.PdfFontClass.Mono
            : words.Sum(w => w.SerifLetterCount) * 2 > styleLetters ? PdfWordService.PdfFontClass.Serif
            : PdfWordService.PdfFontClass.Sans;
        (string? font, string? ink) = CoveredStyle(words);
        return new TextEditSelection(words, box, string.Join(" ", words.Select(w => w.Text)), isLine,
            sizes.Count > 0 ? sizes[sizes.Count / 2] : 0,
            styleLetters > 0 && words.Sum(w => w.BoldLetterCount) * 2 > styleLetters,
            baselines.Count > 0 ? baselines[baselines.Count / 2] : 0, fontClass,
            styleLetters > 0 && words.Sum(w => w.ItalicLetterCount) * 2 > styleLetters,
            pageIndex, font, ink, scope);
    }

    /// <summary>The face and ink most of the covered words' letters carry; null where no word
    /// reports one.</summary>
    private static (string? Font, string? Ink) CoveredStyle(IReadOnlyList<PdfWordService.WordBox> covered)
    {
        static string? Dominant(IEnumerable<(string? Value, int Weight)> votes) => votes
            .Where(v => !string.IsNullOrEmpty(v.Value))
            .GroupBy(v => v.Value, StringComparer.Ordinal)
            .OrderByDescending(g => g.Sum(v => Math.Max(1, v.Weight)))
            .Select(g => g.Key)
            .FirstOrDefault();
        return (Dominant(covered.Select(w => (w.FontName, w.StyleLetterCount))),
            Dominant(covered.Select(w => (w.InkHex, w.StyleLetterCount))));
    }
}
