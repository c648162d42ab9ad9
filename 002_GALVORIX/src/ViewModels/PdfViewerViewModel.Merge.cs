/*
 * Merges pages from user-picked PDFs into the open document, then refreshes all viewer state that
 * depends on the document bytes. Control runs from a picker provider, through a
 * signature-preserving confirmation and a background merge, to loading the merged bytes as the
 * working document. A document epoch captured before the first await is rechecked after later
 * awaits, so if another document replaces this one meanwhile, the merge stops without changes.
 * IsBusy is set once merging starts and is cleared in the finally block, even on failure or early
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    /// <summary>
    /// Merges the current document with pages taken from the selected PDFs
    /// (appended in the order chosen), working on the current edited state.
    /// The merged result becomes the working document to save. With no picks,
    /// or when the document changed while picking, this is a no-op.
    /// </summary>
    private async Task MergePdfsAsync()
    {
        if (!HasDocument || (PickNamedPdfsProvider == null && PickPdfsProvider == null))
            return;

        // The pending edit is committed before the epoch is captured, so the edit is part of the
        // state the merge works on.
        CommitLiveEdit();
        var epoch = _documentEpoch;

        IReadOnlyList<(string Name, byte[] Bytes)>? picked;
        // The named picker wins when both are set; otherwise the unnamed picker's results get
        // positional names, so three files become "PDF 1", "PDF 2" and "PDF 3".
        if (PickNamedPdfsProvider != null)
        {
            picked = await PickNamedPdfsProvider().ConfigureAwait(true);
        }
        else
        {
            var raw = await PickPdfsProvider!().ConfigureAwait(true);
            picked = raw.Select((b, i) => ($"PDF {i + 1}", b)).ToList();
        }

        if (picked == null || picked.Count == 0 || _documentEpoch != epoch)
            return;

        var current = _renderer.CurrentBytes;
        if (current == null)
            return;

        if (!await ConfirmSignaturePreservingSaveAsync(current).ConfigureAwait(true) || _documentEpoch != epoch)
            return;

        IsBusy = true;
        StatusText = "Merging PDFs…";
        Notice = null;
        try
        {
            var working = await PageOperationBytesAsync(current, true).ConfigureAwait(true);
            // The provider is copied into a local so the background merge uses the provider set at
            // this moment.
            var ask = MergePasswordProvider;
            var (merged, result) = await Task.Run(() => MergePickedPdfs(working, picked, ask)).ConfigureAwait(true);
            if (_documentEpoch != epoch)
                return;

            // Protected files count as skipped, but only unreadable files produce a notice.
            var skipped = result.SkippedUnreadable + result.SkippedProtected;
            if (merged == null || merged.Length <= 0)
            {
                StatusText = result.Status ?? "Couldn't merge those PDFs.";
                if (result.SkippedUnreadable > 0)
                    Notice = "None of the selected PDFs could be opened — they may not be valid PDFs.";
                _analytics?.Track("pdfs_merged", Props(
                    ("files", 0), ("pages", 0), ("added_pages", 0), ("skipped", skipped)));
                return;
            }

            // The current overlays' stamp IDs go in with the merged bytes, and the adopted stamps
            // that come back are joined once the page operation has finished.
            var adopted = await LoadWorkingBytesAsync(merged, _overlays.All.Select(o => o.StampId)).ConfigureAwait(true);
            await ReadPlacedTextFromWorkingBytesAsync(false, false).ConfigureAwait(true);
            await AfterPageOperationAsync(i => i).ConfigureAwait(true);

            JoinAdoptedStamps(adopted);
            ResetPageIds();
            ClearFormEdits();
            CloseFind();
            _search.Open(_renderer.CurrentBytes);
            OpenWordLayer(_renderer.CurrentBytes);
            DetectFormFields();
            DetectDigitalSignature();
            _pagesDirty = true;
            OnDirtyChanged();
            OnPropertyChanged(nameof(HasDocument));
            // Clamps the old index into the new page range: index 7 with 5 pages becomes 4, and an
            // empty document gives 0.
            PageIndex = Math.Clamp(_pageIndex, 0, Math.Max(0, PageCount - 1));
            OnPropertyChanged(nameof(PageLabel));
            await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
            RaiseCommandStates();
            // The epoch is bumped last, so operations that captured the previous epoch see that
            // the document changed.
            BumpDocumentEpoch();

            // Reports the files actually merged: 4 picked with 1 skipped gives 3, and Math.Max
            // keeps the count from going below zero.
            _analytics?.Track("pdfs_merged", Props(
                ("files", Math.Max(0, picked.Count - skipped)),
                ("pages", result.AppendedPages),
                ("added_pages", result.AppendedPages),
                ("skipped", skipped)));
            StatusText = (result.Status ?? $"Merged {result.AppendedPages} pages.") + " Save to keep the changes.";
            if (result.SkippedUnreadable > 0)
            {
                Notice = result.SkippedUnreadable == 1
                    ? "One PDF couldn't be opened and wasn't merged (it may not be a valid PDF)."
                    : $"{result.SkippedUnreadable} PDFs couldn't be opened and weren't merged (they may not be valid PDFs).";
            }
        }
        catch (Exception ex)
        {
            // The exception message is redacted before logging, and the user only sees a generic
            // status.
            DiagnosticLogBuffer.Shared.Warn("document",
                "pdf_merge_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't merge those PDFs. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
