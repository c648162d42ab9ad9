/*
 * Runs the viewer's background text recognition, its incremental find-in-document search and its
 * email sharing. The text read plans page jobs from the current document bytes, reads each page
 * that still exists, passes the results to LandBackgroundTextAsync, and may restart itself with
 * the same token source while that source is still _textReadCts. A search cancels and replaces
 * _searchCts, clears the old matches, then streams match batches into _matches and raises property
 * changes after each batch. When nothing matches, the search asks whether the document lacks a
 * text layer. Sharing prepares a file and hands it to xdg-email as an attachment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Ocr;
using GALVORIX.Teams;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>
    /// The method owns cts: it either passes it to a restarted run or ends the read and disposes
    /// it. rereads counts restarts that were requested by landing the text.
    /// </summary>
    private async Task RunBackgroundTextReadAsync(string source, CancellationTokenSource cts, int rereads)
    {
        var token = cts.Token;
        var readAgain = false;
        try
        {
            try
            {
                var bytes = _renderer.CurrentBytes;
                if (bytes == null || !HasDocument)
                {
                    return;
                }

                EnsurePageIds();
                // Page ids are snapshotted so each job's PageIndex maps to the page as it was when
                // planned. Pages deleted during the read are found by id and skipped below.
                var idsAtStart = _pageIds.ToArray();
                var jobs = await _ocr.PlanAsync(bytes, token).ConfigureAwait(true);
                if (token.IsCancellationRequested || jobs.Count == 0)
                {
                    return;
                }

                // A single out-of-range index means the plan no longer fits the snapshot, so the
                // whole read is dropped.
                if (jobs.Any(job => job.PageIndex < 0 || job.PageIndex >= idsAtStart.Length))
                {
                    return;
                }

                BackgroundTextStatus = _textReadArrival ? ArrivalTextLine : BackgroundTextLine(jobs.Count);
                _analytics?.Track("ocr_started", Props(("page_count", (object)PageCount)));

                // Only pages whose recognition produced at least one word are kept for landing.
                var reads = new List<(object, OcrPageRead)>();
                foreach (var job in jobs)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    var pageId = idsAtStart[job.PageIndex];
                    if (!_pageIds.Contains(pageId))
                    {
                        continue;
                    }

                    var read = await _ocr.ReadPageAsync(bytes, job, token).ConfigureAwait(true);
                    var words = read?.Result?.Words;
                    if (words != null && words.Count > 0)
                    {
                        reads.Add((pageId, read));
                    }
                }

                if (token.IsCancellationRequested || reads.Count == 0)
                {
                    return;
                }

                readAgain = await LandBackgroundTextAsync(reads, cts, source).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ocr",
                    $"background_read_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
                _analytics?.Track("ocr_failed", Props(("reason", (object)"recognition_error")));
            }
        }
        finally
        {
            // Only the run whose source is still current may restart or clear _textReadAgain. A
            // superseded run just ends and disposes its own source.
            var stillCurrent = ReferenceEquals(_textReadCts, cts);
            // && binds tighter than ||, so _textReadAgain forces a rerun whatever the count. A
            // rerun requested by landing is allowed only below two. Starting at rereads 0, landing
            // requests allow passes 0, 1 and 2, and pass 2 stops.
            readAgain = stillCurrent && !token.IsCancellationRequested && (_textReadAgain || readAgain && rereads < 2);
            if (stillCurrent)
            {
                _textReadAgain = false;
            }

            if (readAgain && HasDocument)
            {
                // The same cts carries over to the next pass, so it must not be disposed on this
                // path.
                _textRead = RunBackgroundTextReadAsync(source, cts, rereads + 1);
            }
            else
            {
                EndBackgroundTextRead(cts);
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// With keepPlace true, the search keeps the current match index clamped to the new results. It
    /// does not jump to the first hit, show a no-results notice or record search analytics.
    /// </summary>
    private async Task RunSearchAsync(bool keepPlace)
    {
        // An index of -1 becomes 0. For example, an index of 5 with three new matches ends up at 2
        // after clamping below.
        var keepIndex = keepPlace ? Math.Max(0, _findCurrentIndex) : -1;
        SearchFollowsHit = !keepPlace;
        var previous = _searchCts;
        // The old search is cancelled before the field is replaced, so its cancellation checks
        // stop it from writing into _matches.
        previous?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        previous?.Dispose();

        try
        {
            _matches.Clear();
            _findCurrentIndex = -1;
            _findNoTextLayer = false;
            OnPropertyChanged("FindNoTextLayer");
            OnPropertyChanged("SearchTotalCount");
            OnPropertyChanged("SearchCurrentIndex");
            RaiseSearchCommandStates();

            var text = _findText;
            // An empty query only resets the find state and returns without searching.
            if (string.IsNullOrEmpty(text))
            {
                IsSearchIndexing = false;
                _findSearchPending = false;
                _noResultsPolicy.Reset();
                OnPropertyChanged("SearchCountLabel");
                RaiseRepaint();
                return;
            }

            IsSearchIndexing = true;
            OnPropertyChanged("SearchCountLabel");
            var query = new SearchQuery(text, _findCaseSensitive, _findWholeWord);
            var movedToFirst = false;

            try
            {
                await foreach (var batch in _search.SearchAsync(query, cts.Token).ConfigureAwait(true))
                {
                    // Checked per batch so that a cancelled search stops adding stale results.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }

                    _matches.AddRange(batch);
                    if (keepPlace && _matches.Count > 0)
                    {
                        _findCurrentIndex = Math.Min(keepIndex, _matches.Count - 1);
                        OnPropertyChanged("SearchCurrentIndex");
                    }
                    else if (!movedToFirst && _matches.Count > 0)
                    {
                        movedToFirst = true;
                        _findCurrentIndex = 0;
                        OnPropertyChanged("SearchCurrentIndex");
                        await GoToMatchAsync(0).ConfigureAwait(true);
                    }

                    OnPropertyChanged("SearchTotalCount");
                    OnPropertyChanged("SearchCountLabel");
                    RaiseSearchCommandStates();
                    RaiseRepaint();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("pdf", "text search failed: " + ex.Message, ex);
            }
            finally
            {
                // A cancelled run leaves IsSearchIndexing to the newer search that replaced it.
                if (!cts.IsCancellationRequested)
                {
                    IsSearchIndexing = false;
                }
            }

            if (cts.IsCancellationRequested)
            {
                return;
            }

            if (_matches.Count == 0)
            {
                // Any failure of the text-layer check is treated as "has a text layer".
                try
                {
                    _findNoTextLayer = await _search.HasNoTextLayerAsync(cts.Token).ConfigureAwait(true);
                }
                catch
                {
                    _findNoTextLayer = false;
                }

                if (_findNoTextLayer && !keepPlace)
                {
                    _analytics?.Track("search_no_text_layer", null);
                }

                OnPropertyChanged("FindNoTextLayer");
            }

            // The await above lets a newer search cancel this one, so cancellation is checked
            // again before the final state is set.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            _findSearchPending = false;
            if (_matches.Count == 0)
            {
                if (!keepPlace)
                {
                    RaiseNoResultsNotice();
                }
            }
            else
            {
                _pendingSubmitNotice = false;
            }

            OnPropertyChanged("SearchCountLabel");
            RaiseRepaint();
            if (!keepPlace)
            {
                _analytics?.Track("search_performed", Props(("result_bucket", (object)ResultBucket(_matches.Count))));
            }
        }
        finally
        {
            // Only the search that is still current restores SearchFollowsHit, so an older run
            // cannot override a newer one's setting.
            if (ReferenceEquals(_searchCts, cts))
            {
                SearchFollowsHit = true;
            }
        }
    }

    public async Task ShareByEmailAsync()
    {
        // A null path means there is nothing to share, and the method returns without a status
        // message.
        var path = await PrepareShareFileAsync().ConfigureAwait(true);
        if (path == null)
        {
            return;
        }

        try
        {
            // With shell execution off, ArgumentList passes each argument whole, so spaces in the
            // file name don't split it. The subject is the file name without its extension.
            var startInfo = new ProcessStartInfo("xdg-email") { UseShellExecute = false };
            startInfo.ArgumentList.Add("--subject");
            startInfo.ArgumentList.Add(Path.GetFileNameWithoutExtension(path));
            startInfo.ArgumentList.Add("--attach");
            startInfo.ArgumentList.Add(path);

            // The process handle is disposed without waiting for it to exit, so success is
            // reported as soon as the program starts.
            using var process = Process.Start(startInfo);
            StatusText = "Opened your email app with the PDF attached.";
            _analytics?.Track("document_shared", Props(("via", (object)"email")));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("share",
                $"share_email_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            StatusText = "Couldn't open your email app. Use Copy to paste the PDF somewhere instead.";
        }
    }
}
