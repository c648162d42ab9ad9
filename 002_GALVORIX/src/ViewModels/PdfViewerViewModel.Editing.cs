/*
 * Two page-editing actions of the viewer. ExtendHeldTextEditAsync grows a held text edit toward a
 * tapped point. The held edit is either an existing selected block or an anchor rectangle, which
 * is first turned into a block. Text layers are loaded for every page between the held edit and
 * the tap. InsertBlankPageAsync puts a blank page after the current page and records undo and redo
 * steps that find the page by an identity token.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using UglyToad.PdfPig.Content;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    public async Task<TextBlockSelection?> ExtendHeldTextEditAsync(int pageIndex, double nx, double ny)
    {
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount || !CanExtendHeldTextEdit)
            return null;

        var bytes = _renderer.CurrentBytes;
        var block = EditTextBlock;
        // With no selected block, the anchor supplies the page and rectangle, and first and last
        // are both that page.
        var anchor = block is null ? _editAnchor : null;
        int first = block is null ? anchor!.Value.Item1 : block.Start.Page;
        int last = block is null ? anchor!.Value.Item1 : block.End.Page;
        // Layers must span the held range and the target page, so a block on pages 2–3 extended to
        // page 5 loads pages 2 through 5.
        if (!await EnsureTextLayersAsync(Math.Min(first, pageIndex), Math.Max(last, pageIndex)))
            return null;
        // The await may let the document or the held block change, and extending a stale block
        // would act on the wrong text, so null is returned instead.
        if (bytes != _renderer.CurrentBytes || !ReferenceEquals(block, EditTextBlock)) return null;
        var layers = TextLayersCovering(Math.Min(first, pageIndex), Math.Max(last, pageIndex));
        if (layers is null) return null;

        if (block is null && anchor is not null)
        {
            var (anchorPage, a) = anchor.Value;
            var u = NativeMarks.ToUserRect(a.X, a.Y, a.Width, a.Height, PageBoxOf(anchorPage));
            var layer = layers[anchorPage];
            // The probes sit inset from both rectangle edges by at most 0.25 or a quarter of the
            // width, so a width of 0.6 gives 0.15. This keeps the nearest characters found inside
            // the anchored text rather than its neighbours.
            double w = Math.Min(0.25, u.Width / 4);
            var s = TextBlockSelection.NearestCharacter(layer, new PointD(u.MinX + w, u.MidY));
            if (s is not int si) return null;
            var e = TextBlockSelection.NearestCharacter(layer, new PointD(u.MaxX - w, u.MidY));
            if (e is not int ei) return null;
            block = TextBlockSelection.Between(layers, new TextPosition(anchorPage, si), new TextPosition(anchorPage, ei));
            if (block is null) return null;
        }

        var p = PageUserPoint(pageIndex, nx, ny);
        // Extending returns null when the point yields no valid selection, and nothing is changed
        // then.
        var extended = block!.Extending(layers, pageIndex, p);
        if (extended is null) return null;

        ClearTextEditSelection();
        // The anchor is consumed once a block replaces it, so a later extension starts from the
        // block.
        _editAnchor = null;
        SetEditTextBlock(extended);
        return extended;
    }

    public async Task InsertBlankPageAsync(string source = "keyboard")
    {
        if (!CanInsertPages) { Beep(); return; }
        CommitLiveEdit();
        SelectOverlay(null);
        SelectedPlacedText = null;
        ForgetHeldTextEdit();               // page i+1 is about to be a different page
        var bytes = _renderer.CurrentBytes;
        if (bytes is null) return;
        EnsurePageIds();
        // Clamping keeps an out-of-range current page usable. With 3 pages and index 5, anchor is
        // 2 and the blank becomes page 4.
        int anchor = Math.Clamp(_pageIndex, 0, PageCount - 1);
        // Diagnostics for the sessions that break off at this step.
        SessionTrail.Mark("pages",
            $"insert_blank start anchor={anchor} pages={PageCount} ids={_pageIds.Count} epoch={_documentEpoch}");
        IsBusy = true;
        PdfPageService.BlankPageResult? blank;
        try
        {
            try { blank = await _pages.InsertBlankAsync(bytes, anchor); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("pages",
                    $"insert_blank_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
                // A thrown error and a null result both end in the same failure branch below.
                blank = null;
            }
            if (blank is not PdfPageService.BlankPageResult made)
            {
                SessionTrail.Mark("pages", "insert_blank built nothing");
                StatusText = "Couldn't insert a blank page.";
                Beep();
                return;
            }

            // The token is the new page's identity: undo finds the page by it wherever pages have
            // moved since, and a document opened meanwhile does not hold it.
            object token = new();
            int where = anchor + 1;
            await ApplyPageInsertAsync(made.Bytes, where, token, made.Spec);
            // Redo rebuilds the page from this spec rather than from bytes that later edits may
            // have replaced.
            var keep = made.Spec;
            // Undo records where it took the page from, and redo puts it back there.
            int[] places = { where };
            // Undo and redo are queued as page steps, because both are async and must not overlap
            // another page step.
            _overlays.PushCustom(() => QueuePageStep(() => UndoBlankPageAsync(token, places)),
                                 () => QueuePageStep(() => RedoBlankPageAsync(token, places, keep)), BlankPageStepKind);
            RaiseCommandStates();
            StatusText = $"Blank page inserted as page {where + 1}.";
            _analytics?.Track("blank_page_inserted", Props(("source", source)));
        }
        finally { IsBusy = false; }
    }
}
