using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Editing;
using GALVORIX.Services.Signing;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX;

public partial class MainWindow
{
    // --- Find in document (Ctrl+F bar) ----

    /// <summary>Runs the debounced find once the typing pause elapses.</summary>
    private async Task RunSearchAsync()
    {
        // Cancelling the previous token makes any running SearchAsync enumeration throw
        // OperationCanceledException, which lands in the catch below and returns without touching
        // the UI.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;
        // Each run takes a fresh generation; every await below rechecks it, because a newer run or
        // CloseFind bumps the counter and then owns the match list and counter text.
        int generation = ++_searchGeneration;

        // Matches are cleared before any await so a stale list from the previous query never shows
        // under the new text.
        _searchMatches.Clear();
        _searchCurrentIndex = -1;

        string text = FindInput.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            // The indexing flag must be reset here, otherwise UpdateFindCount could keep showing
            // "Searching…" from an earlier cancelled run.
            _searchIndexing = false;   // blank query = no scan, no "Searching…"
            UpdateFindCount();
            RedrawSearchHighlights();
            return;
        }

        // EnsureSearchEngineAsync can yield to the dispatcher, so the query may have changed or
        // the bar may have closed by the time it returns.
        await EnsureSearchEngineAsync();
        if (generation != _searchGeneration) return;   // superseded by a newer query

        // A null service after setup leads straight to "No results" and the no-text-layer event,
        // with no scan.
        if (_searchService is null)
        {
            _searchIndexing = false;
            FindCount.Text = "No results";
            AnalyticsService.Instance.TrackSearchNoTextLayer();
            RedrawSearchHighlights();
            return;
        }

        var query = new SearchQuery(text,
            FindCaseToggle.IsChecked == true,
            FindWholeWordToggle.IsChecked == true);

        // Set before the first count update so an empty live scan reads "Searching…" rather than
        // "No results".
        _searchIndexing = true;
        UpdateFindCount();

        try
        {
            await foreach (var match in _searchService.SearchAsync(query, ct).WithCancellation(ct))
            {
                // Cancellation alone is not enough: a match already produced can still arrive
                // after a newer query has started, so the generation check drops it.
                if (generation != _searchGeneration) return;   // superseded mid-flight
                _searchMatches.Add(match);
                // Only the first hit scrolls the view; later hits just grow the count, so the user
                // is not yanked around while results stream in.
                if (_searchCurrentIndex < 0)
                {
                    // Reveal the first hit as soon as it appears.
                    _searchCurrentIndex = 0;
                    ScrollToMatch(_searchMatches[0]);
                }
                UpdateFindCount();
                RedrawSearchHighlights();
            }
        }
        catch (OperationCanceledException)
        {
            return; // superseded — the newer query owns the UI state now
        }
        catch (Exception ex)
        {
            // Other failures are logged and fall through, so whatever matches arrived before the
            // error stay shown and the indexing flag is cleared below.
            DiagnosticLogBuffer.Shared.Warn("search", "Find scan (text indexing) failed.", ex);
        }

        // Re-checked after the loop because a failure path can reach here after a newer query or
        // CloseFind has taken over.
        if (generation != _searchGeneration) return;
        _searchIndexing = false;
        UpdateFindCount();
        RedrawSearchHighlights();

        // The bucket keeps the event low-cardinality; for example, 12 matches are reported as
        // "6-20".
        AnalyticsService.Instance.TrackSearchPerformed(ResultBucket(_searchMatches.Count));
        // The "No searchable text" wording replaces "No results" only once the scan is complete
        // and the document has no text layer at all.
        if (_searchMatches.Count == 0 && _searchService is { HasAnyTextLayer: false })
        {
            // Scan finished with zero results on an image-only doc: say why.
            FindCount.Text = "No searchable text";
            AnalyticsService.Instance.TrackSearchNoTextLayer();
        }
    }

    /// <summary>
    /// Coarse result-count bucket for the low-cardinality <c>search_performed</c>
    /// property (no raw counts).
    /// </summary>
    private static string ResultBucket(int count) => count switch
    {
        0 => "0",
        <= 5 => "1-5",
        <= 20 => "6-20",
        _ => "21+"
    };

    /// <summary>Step Next/Previous (delta = +1 forward, -1 backward), wrapping.</summary>
    private void MoveSearch(int delta)
    {
        int n = _searchMatches.Count;
        if (n == 0) return;
        // Adding n before the second modulo keeps the result non-negative in C#: from index 0 with
        // delta -1 and n = 4, (-1 % 4 + 4) % 4 = 3, which wraps to the last match.
        _searchCurrentIndex = ((_searchCurrentIndex + delta) % n + n) % n;
        ScrollToMatch(_searchMatches[_searchCurrentIndex]);
        UpdateFindCount();
        RedrawSearchHighlights();
    }

    /// <summary>
    /// Scrolls so the current match's page is in view, then brings the actual
    /// match row onto screen. After <c>ScrollIntoView</c> the scrolled page can
    /// still end up arbitrarily placed relative to the match, so the second pass
    /// refines the offset once the virtualized page has a real measured height.
    /// </summary>
    private void ScrollToMatch(SearchMatch match)
    {
        if (match.PageIndex < 0 || match.PageIndex >= _pages.Count) return;
        PagesList.ScrollIntoView(_pages[match.PageIndex]);
        _currentPage = match.PageIndex;
        UpdatePageIndicator();
        // Rendering right away draws the target page before the deferred refine pass runs.
        RenderVisibleWindow(_renderGeneration);

        double top = MatchTopFraction(match);
        // Refine on next dispatch: ScrollIntoView's layout pass can settle the
        // page element's final position a beat later.
        Dispatcher.BeginInvoke(new Action(() => ScrollToMatchOffset(match.PageIndex, top)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Top of the match in page-normalised space (0 = page top edge).</summary>
    private static double MatchTopFraction(SearchMatch match)
    {
        // Starting at 1.0 means a match with no rects resolves to the page bottom instead of
        // failing.
        double top = 1.0;
        foreach (var r in match.Rects)
        {
            // Rects are top-left normalised, so the smallest Y is nearest the top.
            if (r.Y < top) top = r.Y;
        }
        // The clamp keeps a slightly out-of-range rect from pushing the target outside the page.
        return Math.Clamp(top, 0, 1);
    }

    /// <summary>
    /// Nudges the page scroller so the match row sits a small margin below the
    /// viewport top when it is outside or too near the edge — without re-scrolling
    /// matches already comfortably visible. Re-renders if content had to move.
    /// </summary>
    private void ScrollToMatchOffset(int pageIndex, double topFraction)
    {
        try
        {
            var scroller = ResolvePageScrollViewer();
            if (scroller is null) return;
            // A container that is still virtualized away gives null here, and the refine pass is
            // then skipped.
            if (PagesList.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container) return;

            // Page top in scroller content space = on-screen offset + current scroll.
            double pageTop = container.TransformToAncestor(scroller).Transform(new Point(0, 0)).Y
                             + scroller.VerticalOffset;
            // Before layout has measured the container, ActualHeight is 0, so the model's display
            // height is used instead.
            double pageHeight = container.ActualHeight > 0 ? container.ActualHeight : _pages[pageIndex].DisplayHeight;
            double matchTop = pageTop + topFraction * pageHeight;

            double viewTop = scroller.VerticalOffset;
            double viewBottom = viewTop + scroller.ViewportHeight;
            // A match already at least 48px inside both viewport edges is left where it is. For
            // example, with a viewport of 0–800, a match top of 30 or 780 triggers a scroll, but
            // 400 does not.
            if (matchTop < viewTop + 48 || matchTop > viewBottom - 48)
            {
                // Leave ~48px of page context above the match.
                double target = Math.Max(0, matchTop - 48);
                // The offset is capped at ExtentHeight, and the lower bound of 0 comes from the
                // Max above.
                scroller.ScrollToVerticalOffset(Math.Min(target, scroller.ExtentHeight));
                RenderVisibleWindow(_renderGeneration);
            }
        }
        catch
        {
            // Purely a refinement of ScrollIntoView; never let it throw into the UI.
        }
    }

    /// <summary>Compact counter: <c>3 of 42</c> / <c>3 of 42…</c> / <c>No results</c> / blank.</summary>
    private void UpdateFindCount()
    {
        string query = FindInput.Text ?? string.Empty;
        if (string.IsNullOrEmpty(query))
        {
            FindCount.Text = "";
            return;
        }
        // Only a running scan with nothing found yet shows "Searching…". Once the scan ends with
        // zero hits, the text falls through to "No results".
        if (_searchIndexing && _searchMatches.Count == 0)
        {
            // Nothing found yet but the scan is live — avoid a false "No results".
            FindCount.Text = "Searching…";
            return;
        }
        if (_searchMatches.Count == 0)
        {
            FindCount.Text = "No results";
            return;
        }
        // A "…" tail keeps the user from acting on an incomplete index.
        FindCount.Text = $"{_searchCurrentIndex + 1} of {_searchMatches.Count}"
                         + (_searchIndexing ? "…" : "");
    }

    /// <summary>
    /// Hides the bar, cancels any in-flight scan, clears matches + highlights +
    /// the field, and restores <see cref="_toolBeforeFind"/>. Idempotent so Esc
    /// can fire it repeatedly. Ctrl+F reopen always restarts with no query.
    /// </summary>
    private void CloseFind()
    {
        // Returning early when the bar is already closed keeps the tool from being restored twice,
        // which would overwrite the active tool again.
        if (!_isFindOpen) return;
        _isFindOpen = false;
        FindBar.Visibility = Visibility.Collapsed;
        _searchDebounce?.Stop();
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
        // Bumping the generation makes a RunSearchAsync still paused at an await bail out instead
        // of refilling the matches after the clear.
        _searchGeneration++;   // invalidate any query still draining after cancellation
        _searchMatches.Clear();
        _searchCurrentIndex = -1;
        _searchIndexing = false;
        FindCount.Text = "";
        FindInput.Text = "";
        // The service is disposed here, so the next search has to build it again through
        // EnsureSearchEngineAsync.
        _searchService?.Dispose();
        _searchService = null;
        RedrawSearchHighlights();
        SetActiveTool(_toolBeforeFind);
    }

    /// <summary>
    /// Draws match rects (normalised, top-left origin) into every realized
    /// page's container grid with a plain reverse children scan over the
    /// <c>"search"</c> tag — same pattern as <see cref="RedrawAllMarkers"/>.
    /// The current match is accent-filled + bordered; others get a lighter
    /// accent tint. Safe to call repeatedly; retries
    /// while containers aren't generated yet.
    /// </summary>
    private void RedrawSearchHighlights(int attempt = 0)
    {
        // Virtualized pages without a container are marked deferred; the redraw is retried at idle
        // up to 5 more times, then stops.
        bool deferred = false;
        for (int i = 0; i < _pages.Count; i++)
        {
            if (PagesList.ItemContainerGenerator.ContainerFromIndex(i) is not DependencyObject container)
            {
                deferred = true;
                continue;
            }
            if (FindPageGrid(container) is not Grid grid)
            {
                deferred = true;
                continue;
            }

            // The loop walks backwards so RemoveAt does not shift children that have not been
            // visited yet.
            for (int c = grid.Children.Count - 1; c >= 0; c--)
            {
                if (grid.Children[c] is FrameworkElement fe && fe.Tag as string == "search")
                    grid.Children.RemoveAt(c);
            }

            // Old highlights are removed before this check, so a closed bar leaves every page
            // clear.
            if (!_isFindOpen) continue;
            double gw = grid.Width, gh = grid.Height;
            // Width and Height must be set explicitly on the grid; while they are NaN or 0 nothing
            // is drawn, because the normalised rects need a pixel size.
            if (!(gw > 0) || !(gh > 0)) continue;

            for (int m = 0; m < _searchMatches.Count; m++)
            {
                if (_searchMatches[m].PageIndex != i) continue;
                bool isCurrent = m == _searchCurrentIndex;
                // Alpha 140 for the current match against 77 for the others is what makes the
                // active hit stand out.
                var fill = Color.FromArgb(isCurrent ? (byte)140 : (byte)77,
                    FindAccent.R, FindAccent.G, FindAccent.B);
                foreach (var r in _searchMatches[m].Rects)
                {
                    var rect = new Rectangle
                    {
                        Fill = new SolidColorBrush(fill),
                        Stroke = isCurrent ? new SolidColorBrush(FindAccent) : null,
                        StrokeThickness = isCurrent ? 1 : 0,
                        IsHitTestVisible = false,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Tag = "search",
                        Width = Math.Max(1, r.W * gw),
                        Height = Math.Max(1, r.H * gh),
                        Margin = new Thickness(r.X * gw, r.Y * gh, 0, 0),
                    };
                    grid.Children.Add(rect);
                }
            }
        }

        if (deferred && attempt < 5)
            Dispatcher.BeginInvoke(new Action(() => RedrawSearchHighlights(attempt + 1)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Overlays one transparent real <see cref="TextBox"/> per recognized OCR
    /// word (tag <c>"ocrtext"</c>) so the scanned page's text becomes selectable
    /// and copyable while the image shows through. The TextBox itself IS the
    /// selection handler (WPF gives native drag-select + Ctrl+C), so the parent
    /// grid is never made hit-test visible. Plain reverse tag-scan for removal —
    /// the same pattern as in <see cref="RedrawAllMarkers"/>.
    /// </summary>
    private void RedrawOcrSelectionOverlay(int attempt = 0)
    {
        // This uses the same deferral and retry limit as the search highlights, for pages whose
        // containers are not generated yet.
        bool deferred = false;
        for (int i = 0; i < _pages.Count; i++)
        {
            if (PagesList.ItemContainerGenerator.ContainerFromIndex(i) is not DependencyObject container)
            {
                deferred = true;
                continue;
            }
            if (FindPageGrid(container) is not Grid grid)
            {
                deferred = true;
                continue;
            }

            for (int c = grid.Children.Count - 1; c >= 0; c--)
            {
                if (grid.Children[c] is FrameworkElement fe && fe.Tag as string == "ocrtext")
                    grid.Children.RemoveAt(c);
            }

            if (!_ocrPageWords.TryGetValue(i, out var words) || words.Count == 0) continue;
            double gw = grid.Width, gh = grid.Height;
            if (!(gw > 0) || !(gh > 0)) continue;

            // Only selectable while the pointer tool is active and no placement
            // mode is running.
            bool isVisible = _activeTool == AnnotationTool.Pointer && !_placementMode && !_fieldPlacementMode;

            foreach (var w in words)
            {
                // Blank words and zero-size boxes are skipped, so no empty TextBox is created.
                if (string.IsNullOrWhiteSpace(w.Text) || w.W <= 0 || w.H <= 0) continue;
                double wpx = Math.Max(1, w.W * gw);
                double hpx = Math.Max(1, w.H * gh);
                // ~0.82 of the box height.
                double fontSize = Math.Clamp(hpx * 0.82, 1, 400);

                var tb = new TextBox
                {
                    Text = w.Text,
                    IsReadOnly = true,
                    IsReadOnlyCaretVisible = false,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    // Transparent TEXT so no doubled layer over the image.
                    Foreground = Brushes.Transparent,
                    CaretBrush = Brushes.Transparent,
                    // Light highlight-yellow selection tint.
                    SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xD6, 0x0A)),
                    SelectionOpacity = 1,
                    Padding = new Thickness(0),
                    FontSize = fontSize,
                    TextWrapping = TextWrapping.NoWrap,
                    // Centre the text vertically within the word box.
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "ocrtext",
                    Width = wpx,
                    Height = hpx,
                    Margin = new Thickness(w.X * gw, w.Y * gh, 0, 0),
                    ToolTip = null,
                    IsHitTestVisible = isVisible,
                };
                grid.Children.Add(tb);
            }
        }

        if (deferred && attempt < 5)
            Dispatcher.BeginInvoke(new Action(() => RedrawOcrSelectionOverlay(attempt + 1)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
