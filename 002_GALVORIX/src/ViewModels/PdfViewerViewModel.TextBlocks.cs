using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PdfSharp.Pdf;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    /// <summary>Normalized-page-space boxes of the held block's segments on one page; empty unless a
    /// block is held.</summary>
    public IReadOnlyList<NormRect> EditTextBlockBoxes(int pageIndex) =>
        EditTextBlock is { } eb ? eb.Segments.Where(s => s.PageIndex == pageIndex).Select(SegmentBox).ToList() : [];

    /// <summary>The held block's anchor segment: its page and its box.</summary>
    public (int Page, NormRect Rect)? EditTextBlockAnchor => EditTextBlock is { } eb
        ? (eb.Anchor.PageIndex, SegmentBox(eb.Anchor))
        : null;

    public bool EditTextBlockContains(int pageIndex, double nx, double ny) =>
        EditTextBlock is { } eb && eb.Contains(pageIndex, PageUserPoint(pageIndex, nx, ny).X, PageUserPoint(pageIndex, nx, ny).Y);

    // ---- text-block selection ----

    /// <summary>Sets (or clears) the held block, remembering the document bytes it was resolved
    /// against, and repaints. Clearing when nothing is held does nothing.</summary>
    private void SetEditTextBlock(TextBlockSelection? block)
    {
        // Skipping a clear when nothing is held avoids a needless repaint.
        if (block is null && _editBlock is null) return;
        _editBlock = block;
        // The bytes are kept so the held block can be tied to the document it was resolved
        // against.
        _editBlockBytes = block is null ? null : _renderer.CurrentBytes;
        RaiseRepaint();
    }

    /// <summary>Forgets the held block and the held anchor, and clears the open text edit selection.</summary>
    public void ForgetHeldTextEdit() { _editAnchor = null; _editAnchorBytes = null; SetEditTextBlock(null); ClearTextEditSelection(); }

    /// <summary>A text edit selection is open or a block is held.</summary>
    public bool HasHeldTextEdit => _editSelection is not null || EditTextBlock is not null;

    /// <summary>Whether the held selection may be extended: a block is held, or the edit anchor was
    /// set on the current document bytes.</summary>
    public bool CanExtendHeldTextEdit => EditTextBlock is not null || (_editAnchor is not null && _editAnchorBytes == _renderer.CurrentBytes);

    /// <summary>Anchors the open text control at its box on its page, for the current document bytes.</summary>
    private void AnchorTextEdit(int pageIndex, NormRect box)
    {
        _editAnchor = (pageIndex, box);
        _editAnchorBytes = _renderer.CurrentBytes;
    }

    /// <summary>A new drag begins: whatever was held is forgotten.</summary>
    public void BeginTextBlockDrag() => ForgetHeldTextEdit();

    /// <summary>Resolves a drag's block from the text layers covering its pages; <c>null</c> when no
    /// layers cover them or when the block's segments, mapped into drag space, aren't touched by the
    /// drag. The result becomes the held block and the edit anchor is dropped.</summary>
    public TextBlockSelection? DragTextBlock(int startPage, PointD press, int endPage, PointD pointer,
        Func<int, NormRect, RectD?> toDragSpace, PointD pressInDragSpace, PointD pointerInDragSpace, double slack)
    {
        ArgumentNullException.ThrowIfNull(toDragSpace);
        TextBlockSelection? block = null;
        if (HasDocument && startPage >= 0 && startPage < PageCount && endPage >= 0 && endPage < PageCount
            && TextLayersCovering(startPage, endPage) is { } layers)
        {
            block = TextBlockSelection.Drag(layers, startPage, press, endPage, pointer);
            if (block is not null)
            {
                var boxes = new List<RectD>(block.Segments.Count);
                foreach (TextSegment s in block.Segments)
                    if (toDragSpace(s.PageIndex, SegmentBox(s)) is { } r) boxes.Add(r);
                // The block is kept only if its boxes in drag space are touched by the drag within
                // the slack; segments not mapped to drag space are left out of the test.
                if (!TextBlockSelection.DragTouches(boxes, pressInDragSpace, pointerInDragSpace, slack))
                    block = null;
            }
        }
        // Any drag result replaces the anchor, even when no block is found.
        _editAnchor = null;
        SetEditTextBlock(block);
        return block;
    }

    /// <summary>A drag's outcome: the held block if any; otherwise <c>null</c>, with a notice when the
    /// start page's cached text layer has no selectable text.</summary>
    public TextBlockSelection? EndTextBlockDrag(int startPage)
    {
        if (EditTextBlock is { } held) return held;
        // The notice only appears when the page's layer is already cached; an uncached page says
        // nothing.
        if (CachedTextLayer(startPage) is { } layer && !TextBlockSelection.PageHasText(layer))
            Notice = NoSelectableTextMessage;
        return null;
    }

    // ---- block actions ----

    /// <summary>Deletes the held block by covering it, or closes an open text edit without a text
    /// change. <c>false</c> when nothing was held or nothing could be covered.</summary>
    public bool DeleteHeldTextEdit()
    {
        if (EditTextBlock is { } block) return DeleteTextBlock(block);
        if (_editSelection is null) return false;
        CommitTextEdit(null, null);
        return true;
    }

    /// <summary>Covers each of the block's cover rectangles with a whiteout overlay, clamped to the
    /// page, as one undo group.</summary>
    private bool DeleteTextBlock(TextBlockSelection block)
    {
        var reclaim = new List<PdfOverlay>();
        foreach (CoverMark cover in block.Covers())
            if (cover.PageIndex is >= 0 && cover.PageIndex < PageCount)
            {
                PageGeometry.Box pageBox = PageBoxOf(cover.PageIndex);
                var (rx, ry, rw, rh) = NativeMarks.FromUserRect(cover.Rect, in pageBox);
                // Clamping each edge separately keeps only the part inside the page: a rect from
                // -0.1 width 0.3 becomes x 0, width 0.2.
                double x = Math.Clamp(rx, 0d, 1d), y = Math.Clamp(ry, 0d, 1d);
                double w = Math.Clamp(rx + rw, 0d, 1d) - x, h = Math.Clamp(ry + rh, 0d, 1d) - y;
                // Written as negations so a NaN width or height also skips the cover.
                if (!(w <= 0d) && !(h <= 0d))
                    reclaim.Add(new PdfOverlay { Kind = OverlayKind.Whiteout, PageIndex = cover.PageIndex, X = x, Y = y, Width = w, Height = h });
            }
        // With nothing covered no undo group is pushed and the held block stays.
        if (reclaim.Count == 0) return false;
        _overlays.AddGroup(reclaim);
        ForgetHeldTextEdit();
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
        _analytics?.Track("text_edit_used", Props(("action", "delete"), ("scope", TextBlockSelection.ScopeName(TextEditScope.Block)), ("lines", reclaim.Count)));
        OnboardingSignals?.Fire("first_edit");
        StatusText = "Text covered. Save to keep the change.";
        return true;
    }

    /// <summary>Opens a held single-line block as an editable selection, styled from the words it
    /// covers: median font size, the letters' majority vote for bold, italic and font class, and the
    /// median baseline.</summary>
    public async Task<TextEditSelection?> BeginTextBlockEditAsync()
    {
        TextBlockSelection? block = EditTextBlock;
        if (block is null || !block.IsSingleLine) return null;
        TextSegment segment = block.Segments[0];
        int page = segment.PageIndex;
        NormRect box = SegmentBox(segment);
        IReadOnlyList<PdfWordService.WordBox> words;
        try { words = await _words.GetWordsAsync(page); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("pdf", $"edit_text_block_words_failed page={page}", ex); words = []; }
        // The word read is awaited, so the user may have started a new drag or deleted the block
        // meanwhile; going on would open an edit for a block no longer shown.
        if (!ReferenceEquals(block, EditTextBlock)) return null; // replaced or forgotten meanwhile
        List<PdfWordService.WordBox> covered = words.Where(w => w.Rect.X < box.X + box.Width && w.Rect.X + w.Rect.W > box.X
            && w.Rect.Y < box.Y + box.Height && w.Rect.Y + w.Rect.H > box.Y).ToList();
        (string font, string encoding) = CoveredStyle(covered);
        // Block point size: the median of the block's glyph font sizes, else of the covered words' sizes.
        List<double> sizes = [];
        {
            ITextLayer? layer = CachedTextLayer(page);
            if (layer is not null)
                for (int i = Math.Max(0, block.Start.Index); i <= block.End.Index && i < layer.Glyphs.Count; i++)
                    if (!string.IsNullOrWhiteSpace(layer.Glyphs[i].Text) && layer.Glyphs[i].FontSize > 0 && double.IsFinite(layer.Glyphs[i].FontSize)) sizes.Add(layer.Glyphs[i].FontSize);
        }
        if (sizes.Count == 0) sizes.AddRange(covered.Where(w => w.PointSizePts > 0).Select(w => w.PointSizePts));
        sizes.Sort();
        // Upper median: for sizes 9, 10, 12, 14 the index is 4 / 2 = 2, giving 12. An empty list
        // gives 0.
        double blockSize = sizes.Count > 0 ? sizes[sizes.Count / 2] : 0;
        int styleLetters = covered.Sum(w => w.StyleLetterCount), boldLetters = covered.Sum(w => w.BoldLetterCount), italicLetters = covered.Sum(w => w.ItalicLetterCount),
            serifLetters = covered.Sum(w => w.SerifLetterCount), monoLetters = covered.Sum(w => w.MonoLetterCount);
        List<double> baselines = [.. covered.Where(w => w.BaselineYNorm > 0).Select(w => w.BaselineYNorm).OrderBy(b => b)];
        // A strict majority of styled letters decides: with 10 styled letters, 6 mono gives
        // Monospace, 5 does not. With no styled letters the default class is kept.
        PdfWordService.PdfFontClass fontClass = styleLetters <= 0 ? default :
            monoLetters * 2 > styleLetters ? PdfWordService.PdfFontClass.Mono :
            serifLetters * 2 > styleLetters ? PdfWordService.PdfFontClass.Serif : default;
        _editSelection = new TextEditSelection(covered, box, segment.Text, false, blockSize,
            styleLetters > 0 && boldLetters * 2 > styleLetters,
            baselines.Count > 0 ? baselines[baselines.Count / 2] : 0, fontClass,
            styleLetters > 0 && italicLetters * 2 > styleLetters, page, font, encoding,
            TextEditScope.Block);
        RaiseRepaint();
        return _editSelection;
    }

    private void ApplyTextBorderChange(TextStyleChange change)
    {
        if (_editor is not null)
        {
            bool editorChanged = !Equals(change.ApplyToBorder(_editor.Border), _editor.Border);
            // Defaults are remembered when the border changes, or on a final press even if it
            // changes nothing; a live press that changes nothing leaves them alone.
            if (editorChanged || !change.IsLive) StyleDefaults.Remember(change); // true no-op presses park nothing
            if (!editorChanged) return;
            _editor.ApplyBorder(change);
            // A live adjustment is tracked only once it stops being live.
            if (!change.IsLive) TrackBorderChange(change, typing: true);
            RaiseTextBorderChanged();
            return;
        }
        PlacedTextGroup? g = _selectedPlacedText;
        if (g is null || !_placedTexts.Contains(g)) return;
        if (g.IsLegacy) return;
        TextBorder after = change.ApplyToBorder(g.Border);
        bool changed = !Equals(after, g.Border);
        if (changed || !change.IsLive) StyleDefaults.Remember(change); // a true no-op parks nothing
        if (!changed) return; // nothing to write — no undo step
        DateTime now = DateTime.UtcNow;
        // Live presses on the same group within a second coalesce into the undo step already
        // recorded, so dragging a control yields one undo step, not one per tick.
        bool coalesce = change.IsLive && _liveBorderGroupId == g.Id && (now - _lastLiveBorder).TotalSeconds < 1.0;
        PlacedTextGroup replacement = g.WithBorder(after);
        ReplacePlacedTextKeepingSelection(g, replacement, @record: !coalesce);
        // The replacement has its own id, so the live group id follows it; otherwise the next live
        // tick would never coalesce.
        if (change.IsLive) { _lastLiveBorder = now; _liveBorderGroupId = replacement.Id; }
        else { _liveBorderGroupId = null; TrackBorderChange(change, typing: false); }
        RaiseTextBorderChanged();
    }

    /// <summary>The placed group's own hit test, else a group whose framing lies under the point —
    /// unless a selectable overlay or a placed signature field sits there.</summary>
    public PlacedTextGroup? PlacedTextAtOrFraming(int pageIndex, double x, double y, double slop)
    {
        if (PlacedTextAt(pageIndex, x, y, slop) is { } placed) return placed;
        // The group open in the editor is left out, so its old framing can't be hit while it is
        // being edited.
        if (TextBorderHit.GroupFraming(_placedTexts.Where(t => _editor is null || !ReferenceEquals(t, _editor.Original)).ToList(), pageIndex, x, y) is not { } framed) return null;
        RectD page = PlacedTextPageBox(pageIndex).Item1;
        if (page.Width > 0 && page.Height > 0)
        {
            PageGeometry.Box pageBox = PageBoxOf(pageIndex);
            var (nx, ny) = NativeMarks.FromUser(new PointD(x, y), in pageBox);
            foreach (PdfOverlay o in _overlays.ForPage(pageIndex))
                if (IsSelectableKind(o.Kind) && nx >= o.X && nx <= o.X + o.Width && ny >= o.Y && ny <= o.Y + o.Height) return null;
            foreach ((int _, PlacedSignatureField f) in PlacedFieldsForPage(pageIndex))
                if (nx >= f.X && nx <= f.X + f.W && ny >= f.Y && ny <= f.Y + f.H) return null;
        }
        return framed;
    }

    /// <summary>Tracks a border change with the change's own analytics properties and the typing flag.</summary>
    private void TrackBorderChange(TextStyleChange change, bool typing) =>
        _analytics?.Track("text_style_changed",
            change.AnalyticsProperties(typing).ToDictionary(kv => kv.Key, kv => kv.Value));

    /// <summary>Publishes a placed-text border change and repaints.</summary>
    private void RaiseTextBorderChanged()
    {
        OnPropertyChanged(nameof(CurrentTextBorder));
        PlacedTextChanged?.Invoke();
        RaiseRepaint();
    }

    private void ReplacePlacedTextKeepingSelection(PlacedTextGroup old, PlacedTextGroup replacement, bool record)
    {
        int index = _placedTexts.IndexOf(old);
        if (index < 0) return;
        // Two copies are needed because undo and redo each restore a whole list; the live list is
        // replaced, never mutated in place.
        var before = _placedTexts.ToList();
        var after = _placedTexts.ToList();
        after[index] = replacement;
        SetPlacedTextModel(after, replacement);
        if (record)
            _overlays.PushCustom(() => RestorePlacedTextsSelecting(before, old), () => RestorePlacedTextsSelecting(after, replacement), "placed-text");
        AfterPlacedTextModelChange();
    }

    private void RestorePlacedTextsSelecting(List<PlacedTextGroup> list, PlacedTextGroup select)
    {
        // Undo can restore a list without the group the editor was bound to, so the editor is
        // closed first.
        if (_editor is not null) Editor = null; // undo can arrive over an open builder — don't leave it bound to a dead group
        SetPlacedTextModel(list.ToList(), select);
        AfterPlacedTextModelChange();
        OnPropertyChanged(nameof(CurrentTextBorder));
        OnPropertyChanged(nameof(CurrentTextAlignment));
    }

    // ---- links ----
    /// <summary>Per-page link annotations, parsed once per document off the UI thread.
    /// Cache-only: <c>null</c> while the parse is in flight; a change of document starts a new parse.</summary>
    private IReadOnlyDictionary<int, IReadOnlyList<PdfLink>>? Links()
    {
        byte[]? bytes = _renderer.CurrentBytes;
        // Comparing by reference: any new byte array counts as a new document and discards links
        // and the in-flight marker.
        if (_linksBytes != bytes) { _links = null; _linksLoading = false; _linksBytes = bytes; }
        if (_links is null && !_linksLoading && bytes is not null) _ = LoadLinksAsync(bytes);
        return _links;
    }

    private async Task LoadLinksAsync(byte[] bytes)
    {
        _linksLoading = true;
        var parsed = await Task.Run(() => PdfLinks.Read(bytes));
        // A newer document's load resets the loading flag and owns the cache, so this stale result
        // is dropped without touching either.
        if (_linksBytes != bytes) return; // a newer document won — its own load is in flight
        _links = parsed;
        _linksLoading = false;
    }

    /// <summary>All per-page link annotations as one map, awaiting the parse. An empty map when no
    /// document is open; the parse is cached only if the document didn't change meanwhile.</summary>
    internal async Task<IReadOnlyDictionary<int, IReadOnlyList<PdfLink>>> LinksAsync()
    {
        var now = Links();
        if (now is not null) return now;
        byte[]? bytes = _renderer.CurrentBytes;
        if (bytes is null) return new Dictionary<int, IReadOnlyList<PdfLink>>();
        var parsed = await Task.Run(() => PdfLinks.Read(bytes));
        // The parse is stored only if the document is unchanged; otherwise the caller still gets
        // the result, but the cache stays as the newer document left it.
        if (_linksBytes == bytes)
        {
            _links = parsed;
            _linksLoading = false;
        }
        return parsed;
    }

    /// <summary>The page's geometry: its box size and origin and its normalized rotation.</summary>
    private PageGeometry.Box PageBoxOf(int pageIndex)
    {
        (RectD pageBox, int rotate) = PlacedTextPageBox(pageIndex);
        return new PageGeometry.Box(pageBox.Width, pageBox.Height, pageBox.MinX, pageBox.MinY, PageGeometry.NormalizeRotation(rotate));
    }

    /// <summary>A viewport-normalized point on a page, in the page's user space.</summary>
    public PointD PageUserPoint(int pageIndex, double nx, double ny)
    {
        return NativeMarks.ToUser(nx, ny, PageBoxOf(pageIndex));
    }

    /// <summary>The link under a viewport-normalized point on a page — the last matching annotation wins.</summary>
    public PdfLink? LinkAt(int pageIndex, double nx, double ny)
    {
        if (!HasDocument || Links() is not { } byPage || !byPage.TryGetValue(pageIndex, out var links)) return null;
        var user = PageUserPoint(pageIndex, nx, ny);
        // Searched from the end so the last matching annotation wins where links overlap.
        for (int i = links.Count - 1; i >= 0; i--)
            if (links[i].Rect.Contains(user.X, user.Y)) return links[i];
        return null;
    }

    /// <summary>Follows a link: external targets are opened by the platform, internal ones jump to the
    /// target page. Returns the destination page for an internal jump, or <c>null</c> otherwise.</summary>
    public int? FollowLink(PdfLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (link.Uri is { } href)
        {
            // Only the status message depends on the mailto prefix; both kinds open through the
            // platform.
            bool mail = href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
            StatusText = PlatformLauncher.OpenLink(href)
                ? mail ? "Opened your mail app." : "Opened the link in your browser."
                : "Couldn't open that link.";
            return null;
        }
        // Targets outside the page range are ignored rather than jumped to.
        if (link.TargetPage is not { } page || page < 0 || page >= PageCount) return null;
        SetActivePage(page);
        return page;
    }

    /// <summary>The current text selection over the rendered page.</summary>
    public TextBlockSelection? PageTextSelection => _pageTextSelection;

    /// <summary>The selected text, if any.</summary>
    public string? SelectedPageText => _pageTextSelection?.Text;

    /// <summary>The cached page text layer — cache-only; the cache is dropped when the document
    /// bytes change.</summary>
    public ITextLayer? CachedTextLayer(int pageIndex)
    {
        byte[]? bytes = _renderer.CurrentBytes;
        // References are compared, so a new byte array clears every cached page.
        if (_textLayersBytes != bytes) { _textLayers.Clear(); _textLayersBytes = bytes; }
        return _textLayers.TryGetValue(pageIndex, out var layer) ? layer : null;
    }

    /// <summary>
    /// The page text layer, read off the UI thread and cached per document. A failed read yields an
    /// empty layer.
    /// </summary>
    public async Task<ITextLayer?> TextLayerAsync(int pageIndex)
    {
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount) return null;
        if (CachedTextLayer(pageIndex) is { } cached) return cached;
        byte[]? bytes = _renderer.CurrentBytes;
        if (bytes is null) return null;
        // One reader is reused while the bytes stay the same; a new document gets a new reader, so
        // pages read earlier never mix with pages of another document.
        var reader = _textReader is { } existing && existing.Bytes == bytes ? existing : _textReader = new(bytes);
        ITextLayer layer;
        try { layer = await Task.Run(() => reader.Read(pageIndex)); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("pdf", $"text_layer_failed page={pageIndex}", ex);
            // A failed read is cached as an empty layer, so the page isn't read again until the
            // document changes.
            layer = TextLayer.Empty;
        }
        // Publish only if the document is still the one that was read.
        if (_renderer.CurrentBytes == bytes) { CachedTextLayer(pageIndex); _textLayers[pageIndex] = layer; }
        return layer;
    }
}
