using System.Runtime.CompilerServices;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>
    /// Opens one file with the password-if-needed handshake. A failed open is
    /// reported as a damaged file.
    /// </summary>
    public async Task OpenBytesAsync(byte[] bytes, string displayName, string source, string? sourcePath = null,
        string? docIdOverride = null)
    {
        IsBusy = true;
        StatusText = "Opening…";
        BeginOpening(sourcePath);
        try
        {
            // Reset before loading so that restrictions from the previous document don't apply to
            // the new one.
            Permissions = PdfPermissions.All;
            await LoadDocumentAsync(bytes, sourcePath, displayName, source,
                wasEncrypted: false, isDirty: source == DraftRecoverySource, docIdOverride: docIdOverride).ConfigureAwait(true);
            // Returning here skips the catch; the finally still clears the opening state and the
            // busy flag.
            return;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document", $"open_bytes_failed displayName={LogRedaction.Redact(displayName)} source={source} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            ReportOpenFailure("Damaged");
        }
        finally
        {
            EndOpening();
            IsBusy = false;
        }
    }

    private void ReportOpenFailure(string kind)
    {
        ClearFormEdits();
        SetFormFields([]);
        ClearDigitalSignature();
        OnPropertyChanged(nameof(HasUnsavedMarks));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        // The failure counter is shared with render failures, so a failed open counts the same as
        // a failed page render.
        Interlocked.Increment(ref _recentRenderFailures);
        // Any kind other than "NotAPdf" is reported as damaged.
        StatusText = kind == "NotAPdf"
            ? "That file isn't a PDF we can open."
            : "This PDF appears to be damaged and can't be opened.";
        _openFailure = StatusText;
        _analytics?.Track("document_open_failed", null);
    }

    /// <summary>
    /// Drops the original bytes and the sandbox path of a finished document, so
    /// nothing decrypted lingers.
    /// </summary>
    private void ClearPending()
    {
        _pendingEncryptedBytes = null;
        _pendingEncryptedPath = null;
    }

    /// <summary>
    /// Best effort: the original may have been renamed, moved or deleted while the
    /// app was open.
    /// </summary>
    private static byte[]? SafeReadAllBytes(string path)
    {
        try { return File.ReadAllBytes(path); } catch { return null; }
    }

    private async Task GoToPageAsync(int index)
    {
        if (!HasDocument) return;
        // With PageCount 0 this bound would be -1 and Math.Clamp would throw; it relies on
        // HasDocument meaning there is at least one page.
        PageIndex = Math.Clamp(index, 0, PageCount - 1);
        await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
    }

    internal static double StepZoom(double zoom, int direction)
    {
        // Rounds to the nearest quarter step first, so an off-grid zoom such as 1.1 lands on 1.0
        // (value 4) before it is stepped.
        var value = Math.Round(zoom / 0.25, MidpointRounding.AwayFromZero);
        // Steps up only when the rounded grid point isn't already above the current zoom; e.g. 1.1
        // rounds to 1.0, which is below, so it becomes 1.25, while 1.2 rounds to 1.25, which is
        // already above, and stays 1.25.
        if (direction > 0 && value * 0.25 <= zoom + 1e-9) value += 1;
        else if (direction < 0 && value * 0.25 >= zoom - 1e-9) value -= 1;
        // The result always stays on the quarter grid between 0.25 and 6.0; stepping past either
        // end just returns that end.
        return Math.Clamp(value * 0.25, ZoomGestures.MinZoom, ZoomGestures.MaxZoom);
    }

    private async Task SetZoomAsync(double zoom)
    {
        Zoom = Math.Clamp(zoom, ZoomGestures.MinZoom, ZoomGestures.MaxZoom);
        await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
    }

    internal static double StepZoomBy(double zoom, int steps)
    {
        var value = zoom;
        // Applies single steps one at a time, so each step snaps to the grid; zero steps returns
        // the zoom unchanged, even when it is off-grid.
        for (var index = 0; index < Math.Abs(steps); index++) value = StepZoom(value, Math.Sign(steps));
        return value;
    }

    public Task ZoomToAsync(double zoom)
    {
        if (!HasDocument) return Task.CompletedTask;
        return SetZoomAsync(zoom);
    }

    public async Task RenderCurrentAsync(double renderScale = 1.0)
    {
        if (!HasDocument)
        {
            PagePng = null;
            return;
        }

        _renderScale = Math.Clamp(renderScale, 0.1, 8.0);
        // Cancels any render still running, so a slower earlier request can't overwrite the newer
        // page.
        _renderCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _renderCts = cts;
        try
        {
            // The raster scale is the zoom times the render scale; e.g. zoom 1.5 at render scale
            // 2.0 renders at 3.0.
            var png = await _renderer.RenderPageAsync(_pageIndex, _zoom * _renderScale, cts.Token).ConfigureAwait(true);
            // Checked again after the await: a render that finished despite a later request must
            // not replace the newer image.
            if (!cts.IsCancellationRequested) PagePng = png;
        }
        catch (OperationCanceledException)
        {
            // Newer render request — drop this one.
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("render", $"render_page_failed page={_pageIndex} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            Interlocked.Increment(ref _recentRenderFailures);
            StatusText = "Couldn't render this page.";
        }
    }

    public int DocumentEpoch => _documentEpoch;

    private void BumpDocumentEpoch()
    {
        InvalidateInkMasks();
        // Committed edits from the previous document are gone; a carried-over
        // checker could never verify any of them.
        OverlayCompositor.Reset();
        ClearPageTextSelection();
        // Readers can compare this epoch with one they saved to tell that the document was
        // replaced.
        _documentEpoch++;
        OnPropertyChanged(nameof(DocumentEpoch));
    }

    public double EffectivePixelScale => _zoom * _renderScale;

    public (double Width, double Height) PageSizePoints(int pageIndex)
    {
        var s = _renderer.PageSize(pageIndex);
        return (s.WidthPoints, s.HeightPoints);
    }

    /// <summary>
    /// Raw, overlay-free raster of an arbitrary page as PNG bytes, at the current
    /// pixel scale; null when the page is out of range, the render is cancelled
    /// or it fails.
    /// </summary>
    public async Task<byte[]?> RenderRawPageAsync(int pageIndex,
        System.Threading.CancellationToken ct = default)
    {
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount) return null;
        try
        {
            return await _renderer.RenderPageAsync(pageIndex, _zoom * _renderScale, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("render", $"render_column_page_failed page={pageIndex} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            return null;
        }
    }

    public void SetActivePage(int index)
    {
        if (!HasDocument) return;
        // Math.Max keeps the upper bound at 0 for an empty document, so Math.Clamp never gets a
        // max below its min.
        PageIndex = Math.Clamp(index, 0, Math.Max(0, PageCount - 1));
    }

    public Task RefreshCurrentPageAsync() => RenderCurrentAsync(_renderScale);

    // ─── Scan from phone ─────────────────
    private Task ScanFromPhoneAsync() => ScanFromPhoneAsync(SignedInScanClient());

    /// <summary>
    /// A scan client that looks the session token up fresh on every request, so a
    /// re-issued token is picked up without rebuilding the client. Null when no
    /// one is signed in.
    /// </summary>
    private ScanSessionClient? SignedInScanClient()
    {
        var account = _account;
        // Reads the field once, so the check and the token lookup use the same account.
        return account is { IsSignedIn: true }
            ? new ScanSessionClient(account.GetSessionTokenAsync)
            : null;
    }

    internal Task ScanFromPhoneAsync(ScanSessionClient? client) =>
        ScanFromPhoneAsync(client, null);

    /// <param name="target">
    /// Optional scan target. Null replaces the open document with the scan.
    /// </param>
    internal async Task ScanFromPhoneAsync(ScanSessionClient? client, (int PageIndex, bool Before)? target)
    {
        if (client == null)
        {
            Notice = "Sign in to scan from your phone. Everything else stays available.";
            return;
        }
        if (ScanSessionProvider == null) return;
        CommitLiveEdit();

        // With a target, the confirmed pages are inserted into this document
        // instead of replacing it.
        string? targetLine = null;
        string? docId = null;
        // Both parts of the tuple must be present; otherwise the scan replaces the document.
        if (target is ({ } index, { } before))
        {
            // An out-of-range page, or a document that refuses inserted pages, drops the request
            // silently.
            if (!CanInsertPages || index < 0 || index >= PageCount) return;
            targetLine = PageImport.TargetLine(index, before);
            // Captures the document id now, so the insert can target the document the scan was
            // started for.
            docId = _docId;
        }
        else
        {
            // A scan replaces this document, so confirm first.
            if (OpeningHost == null && !await ConfirmLeaveUnsavedAsync().ConfigureAwait(true)) return;
        }

        var scanVm = new ScanSessionViewModel(client, _analytics, targetLine);
        scanVm.DocumentReady += (bytes, name) =>
        {
            // The window may have closed while the phone scanned; then there is
            // no open viewer left to insert the pages into.
            if (target is not null && scanVm.IsClosed)
            {
                DiagnosticLogBuffer.Shared.Info(
                    "scan",
                    "scan_pages_dropped reason=window_closed");
                return;
            }
            // DocumentReady may be raised off the UI thread; the insert or open is marshalled onto
            // it.
            BravelyAccountGtk.UiDispatcher.Post(() =>
            {
                if (target is not null)
                {
                    // The task is discarded on purpose; failures have to be handled inside the
                    // insert itself.
                    _ = InsertScannedPagesAsync(bytes, target.Value.PageIndex,
                            target.Value.Before, docId);
                    return;
                }
                _ = OpenScanAsync(bytes, "scan_phone");
            });
        };
        ScanSessionProvider(scanVm);
    }

    // Imports picked photos as pages.
    private async Task ImportPhotosAsync()
    {
        if (PickImagesProvider == null) return;
        var images = await PickImagesProvider().ConfigureAwait(true);
        if (images == null || images.Count == 0) return;

        CommitLiveEdit();

        // When another window takes the import, this one does nothing more.
        if (await OpenedElsewhereAsync(null, v => v.ImportPickedImagesHereAsync(images)).ConfigureAwait(true)) return;
        await ImportPickedImagesHereAsync(images).ConfigureAwait(true);
    }

    /// <summary>
    /// Names a fresh scan after the local date and time.
    /// </summary>
    internal static string ScanDocumentName(DateTime now) => $"Scan {now:yyyy-MM-dd HHmm}.pdf";

    /// <summary>
    /// Opens scanned PDF bytes as a new document through the same path as an opened
    /// file, so every later edit and save works unchanged.
    /// </summary>
    internal async Task OpenScanAsync(byte[] bytes, string source)
    {
        if (OpeningHost is not null && await OpenedElsewhereAsync(null, v => v.OpenScanHereAsync(bytes, source)).ConfigureAwait(true)) return;
        await OpenScanHereAsync(bytes, source).ConfigureAwait(true);
    }

    private async Task OpenScanHereAsync(byte[] bytes, string source)
    {
        var before = _docId;
        await OpenBytesAsync(bytes, ScanDocumentName(DateTime.Now), source).ConfigureAwait(true);
        // A fresh scan gets a text layer straight away, so its words can be found.
        if (HasDocument && _docId != before) await AutoMakeSearchableAsync(source).ConfigureAwait(true);
    }

    private Task AutoMakeSearchableAsync(string source)
    {
        // A read already in progress is not restarted.
        if (HasDocument && !IsOcrRunning) StartBackgroundTextRead(source, true);
        return Task.CompletedTask;
    }

    // ─── Annotations ──────────────────────────────────────────

    /// <summary>Current overlays for the page being viewed.</summary>
    public IEnumerable<PdfOverlay> CurrentPageOverlays() => _overlays.ForPage(_pageIndex);

    /// <summary>Live overlays for the SAME page a pointer event is aimed at.</summary>
    public IEnumerable<PdfOverlay> OverlaysForPage(int pageIndex) => _overlays.ForPage(pageIndex);

    public PdfOverlay? SelectedOverlay
    {
        get => _selectedOverlay;
        private set
        {
            // Reselecting the same object raises no notifications and causes no repaint.
            if (ReferenceEquals(_selectedOverlay, value)) return;
            _selectedOverlay = value;
            OnPropertyChanged(nameof(SelectedOverlay));
            OnPropertyChanged(nameof(HasSelectedOverlay));
            OnPropertyChanged(nameof(IsSignatureSelected));
            OnPropertyChanged(nameof(IsNoteSelected));
            OnPropertyChanged(nameof(SelectedNoteBackgroundIndex));
            OnPropertyChanged(nameof(SelectedNoteHasBackground));
            OnPropertyChanged(nameof(SelectedPicture));
            OnPropertyChanged(nameof(SelectedMarkColorIndex));
            OnPropertyChanged(nameof(SelectedSignatureColor));
            RaiseRepaint();
        }
    }

    public bool HasSelectedOverlay => _selectedOverlay is not null;
    public bool IsSignatureSelected => _selectedOverlay?.Kind == OverlayKind.Signature;
    public bool IsNoteSelected => _selectedOverlay is { Kind: OverlayKind.TextNote, IsText: false };

    /// <summary>The selected note's background swatch index; -1 when it has none or isn't a note.</summary>
    public int SelectedNoteBackgroundIndex
    {
        get
        {
            var o = _selectedOverlay;
            if (o is null || o.Kind != OverlayKind.TextNote || o.IsText) return -1;
            // An alpha of zero means the note has no background, whatever its RGB bits hold.
            if ((o.NoteBackgroundArgb >> 24) == 0) return -1;
            var rgb = o.NoteBackgroundArgb & 0xFFFFFFu;
            // Compares only the RGB part, since the stored color carries NoteBackgroundAlpha
            // rather than the palette's alpha; -1 when no swatch matches.
            return Array.FindIndex(AnnotationPalette, c => (c & 0xFFFFFFu) == rgb);
        }
    }

    /// <summary>Whether the selected note has a background at all.</summary>
    public bool SelectedNoteHasBackground
    {
        get
        {
            var o = _selectedOverlay;
            return o is not null && o.Kind == OverlayKind.TextNote && !o.IsText
                && (o.NoteBackgroundArgb >> 24) != 0;
        }
    }

    public void SetSelectedNoteBackgroundColor(int index)
    {
        if (index < 0 || index >= AnnotationPalette.Length) return;
        ApplySelectedNoteBackground(
            (uint)((AnnotationPalette[index] & 0xFFFFFFu) | NoteBackgroundAlpha),
            "Note background color changed.");
    }

    public void ClearSelectedNoteBackground()
        => ApplySelectedNoteBackground(0u, "Note background cleared.");

    private void ApplySelectedNoteBackground(uint argb, string status)
    {
        // A background change while a drag/mutation is in flight would corrupt
        // the drag-undo snapshot, so it is ignored.
        if (_mutationActive) return;
        var o = SelectedOverlay;
        if (o is null || o.Kind != OverlayKind.TextNote || o.IsText) return;
        // Setting the same color again pushes no undo entry.
        if (o.NoteBackgroundArgb == argb) return;
        // The snapshot is taken before the change, so undo restores the old color.
        var before = OverlayDocument.Capture(o);
        o.NoteBackgroundArgb = argb;
        _overlays.PushMutation(o.Id, before);
        OnDirtyChanged();
        RaiseCommandStates();
        OnPropertyChanged(nameof(SelectedNoteBackgroundIndex));
        OnPropertyChanged(nameof(SelectedNoteHasBackground));
        RaiseRepaint();
        StatusText = status;
    }

    /// <summary>
    /// Whether a kind can be selected by clicking it on the page. TextEdit is one:
    /// a replaced span is a real object — the coverage that erases the original
    /// and the landed replacement together — and it has to be selectable to be
    /// moved together whole. Everything else stays non-selectable.
    /// </summary>
    public static bool IsSelectableKind(OverlayKind kind) => kind is
        OverlayKind.Signature
        or OverlayKind.TextNote
        or OverlayKind.Freehand
        or OverlayKind.Highlight
        or OverlayKind.Image
        or OverlayKind.TextEdit;

    /// <summary>
    /// The overlay under a NORMALIZED point on the current page, or null.
    /// </summary>
    public PdfOverlay? HitTestOverlay(double nx, double ny) => HitTestOverlayOnPage(_pageIndex, nx, ny);

    /// <summary>
    /// The overlay under a NORMALIZED point on a GIVEN page, or null.
    /// The last one whose normalized rect holds the point — most recent
    /// on top.
    /// </summary>
    public PdfOverlay? HitTestOverlayOnPage(int pageIndex, double nx, double ny)
    {
        // Edges are inclusive, so a point exactly on the border is a hit.
        static bool Holds(PdfOverlay o, double x, double y)
            => x >= o.X && x <= o.X + o.Width && y >= o.Y && y <= o.Y + o.Height;

        // Keeps the last match rather than the first, so the most recently added overlay wins
        // where overlays overlap.
        PdfOverlay? found = null;
        foreach (var o in _overlays.ForPage(pageIndex))
        {
            if (!IsSelectableKind(o.Kind)) continue;
            if (!Holds(o, nx, ny))
            {
                // The point can also be over the ORIGINAL, which the replacement
                // is covering; a click there selects the replacement.
                if (o.Kind != OverlayKind.TextEdit) continue;
                var cover = CoverOf(o);
                if (cover is null || !Holds(cover, nx, ny)) continue;
            }
            // Ink hits only where ink is: against the drawn paths when there are
            // any, otherwise against the transparent raster.
            if (o.Kind == OverlayKind.Freehand && !InkHit(o, nx, ny)) continue;
            found = o;
        }
        return found;
    }

    private bool InkHit(PdfOverlay o, double nx, double ny)
    {
        // The tolerance is six screen points at the current zoom; a page whose
        // size can't be read counts as a hit.
        if (o.InkPaths is not null)
        {
            var sz = _renderer.PageSize(o.PageIndex);
            if (sz.WidthPoints <= 0 || sz.HeightPoints <= 0) return true;
            // Six points divided by the zoom; e.g. at zoom 2 the tolerance is 3 page points. The
            // zoom is floored at 0.1 so the tolerance can't blow up.
            var tol = 6.0 / Math.Max(0.1, _zoom);
            return NativeMarks.InkHits(o, nx, ny, sz.WidthPoints, sz.HeightPoints, tol);
        }
        return InkAlphaHit(o, nx, ny);
    }

    /// <summary>
    /// Whether a normalized point lands on stroke pixels of an ink overlay's
    /// transparent raster. Decoded masks are cached by overlay id.
    /// </summary>
    private bool InkAlphaHit(PdfOverlay o, double nx, double ny)
    {
        var png = o.ImagePng;
        // With no raster the whole rectangle counts as a hit.
        if (png is null || png.Length == 0) return true; // no raster to consult
        if (!_inkMasks.TryGetValue(o.Id, out var mask))
        {
            try { mask = SkiaSharp.SKBitmap.Decode(o.ImagePng); }
            catch { mask = null; }
            // Decode failures are cached as null too, so a bad image isn't decoded again on every
            // pointer move.
            _inkMasks[o.Id] = mask;
        }
        // An undecodable or empty mask falls back to a hit on the rectangle.
        if (mask is null || mask.Width <= 0 || mask.Height <= 0) return true;

        // Position inside the overlay from 0 to 1; the 1e-9 floor avoids dividing by a zero width
        // or height.
        var px = (nx - o.X) / Math.Max(o.Width, 1e-9);
        var py = (ny - o.Y) / Math.Max(o.Height, 1e-9);
        // Maps 0..1 onto pixel indices 0..Width-1; e.g. px 0.5 on a 201-pixel mask gives column
        // 100.
        var fx = (int)Math.Round(px * (mask.Width - 1));
        var fy = (int)Math.Round(py * (mask.Height - 1));
        // A few pixels of slop around the pointer: enough that a press onto a
        // line doesn't have to be dead center, small enough that the hole in
        // the middle of a signature stays clickable.
        var r = Math.Max(2, (int)Math.Round(Math.Min(mask.Width, mask.Height) * 0.03));
        for (var yy = Math.Max(0, fy - r); yy <= Math.Min(mask.Height - 1, fy + r); yy++)
        for (var xx = Math.Max(0, fx - r); xx <= Math.Min(mask.Width - 1, fx + r); xx++)
        {
            // Alpha above 16 counts as ink, so faint antialiased edges don't count.
            if (mask.GetPixel(xx, yy).Alpha > 16) return true;
        }
        return false;
    }

    private void InvalidateInkMasks()
    {
        if (_inkMasks.Count == 0) return;
        // The masks are native Skia bitmaps and need disposing, not just forgetting.
        foreach (var m in _inkMasks.Values) m?.Dispose();
        _inkMasks.Clear();
    }

    public void SelectOverlay(PdfOverlay? overlay)
    {
        // Only a selectable kind may become the selection at all.
        if (overlay is not null && !IsSelectableKind(overlay.Kind)) return;
        // The nudge burst ends only when the selection actually changes.
        if (!ReferenceEquals(overlay, _selectedOverlay)) CloseNudgeBurst(); // a new selection gets fresh handling
        if (overlay is not null) ClearPageTextSelection();
        // Picking a different picture ends the crop on the previous one, confirmed.
        var crop = _crop;
        // A crop stays open while its own picture is reselected, and is committed when anything
        // else is chosen.
        if (crop is not null && !ReferenceEquals(overlay, crop.Picture)) CommitCrop();
        if (overlay is not null) ClearFieldSelection();
        if (overlay is not null && _selectedPlacedText is not null) SelectedPlacedText = null;
        ClearShapeSelection();
        SelectedOverlay = overlay;
    }

    /// <summary>
    /// Remembers an overlay's state and its partner's before a drag, so the whole
    /// gesture lands as one atomic edit.
    /// </summary>
    public void BeginSelectedOverlayMutation()
    {
        var o = SelectedOverlay;
        if (o is null) return;
        // This snapshot is what End compares against, and what undo restores.
        _mutationBefore = OverlayDocument.Capture(o);
        // A TextEdit drags as ONE unit: the cover it follows has to be
        // remembered from the same instant.
        _mutationPartner = CoverOf(o);
        // The cover's before-state is kept only when the overlay has a cover.
        if (_mutationPartner is { } p) _mutationPartnerBefore = OverlayDocument.Capture(p);
        _mutationActive = true;
    }

    /// <summary>
    /// Moves/resizes the selected overlay on the document model directly.
    /// </summary>
    public void UpdateSelectedOverlayRect(double x, double y, double width, double height)
    {
        var o = SelectedOverlay;
        if (o is null) return;
        // Size is clamped first so the position clamp can keep the whole rectangle on the page;
        // e.g. width 0.3 limits X to at most 0.7.
        var w = Math.Clamp(width, 0.005, 1.0);
        var h = Math.Clamp(height, 0.005, 1.0);
        o.Width = w;
        o.Height = h;
        o.X = Math.Clamp(x, 0, 1.0 - w);
        o.Y = Math.Clamp(y, 0, 1.0 - h);
        // A TextEdit being dragged carries its glyph size and its cover along.
        if (_mutationActive && o.Kind == OverlayKind.TextEdit) FollowReplacement(o);
        RaiseRepaint();
    }

    /// <summary>
    /// Keeps a TextEdit's glyph size, display lines and cover in step with its
    /// rectangle while it is resized.
    /// </summary>
    private void FollowReplacement(PdfOverlay o)
    {
        var b = _mutationBefore;
        // Refits the text only when the size changed; a pure move keeps the glyph size and line
        // breaks.
        if (b.Width > 0 && b.Height > 0
            && (Math.Abs(o.Width - b.Width) > 1e-9 || Math.Abs(o.Height - b.Height) > 1e-9))
        {
            var sz = _renderer.PageSize(o.PageIndex);
            // When the page size can't be read, 792 by 612 points is used in its place.
            var pageH = sz.HeightPoints > 0 ? sz.HeightPoints : 792.0;
            var newGlyphPt = NoteLayout.ScaledSize(b.NoteFontFraction * pageH,
                new RectD(0, 0, b.Width, b.Height), new RectD(0, 0, o.Width, o.Height));
            // The glyph size is stored as a fraction of the page height, so it follows the page's
            // size.
            o.NoteFontFraction = newGlyphPt / pageH;
            o.NoteDisplayText = NativeMarks.DisplayLines(o.NoteText, NativeMarks.FontOf(o.NoteFace, newGlyphPt, PlacedTextFonts.MarkCatalog), o.Width * (sz.WidthPoints > 0 ? sz.WidthPoints : 612.0));
        }
        var partner = _mutationPartner;
        // A zero-size before-state would divide by zero, so the cover is left where it is.
        if (partner is null || !(b.Width > 0) || !(b.Height > 0)) return;
        var pb = _mutationPartnerBefore;
        var sx = o.Width / b.Width;  // both are relative to the same unscaled
        var sy = o.Height / b.Height; // measured bound on their own page
        // Keeps the cover's offset from the replacement scaled by the resize; e.g. an offset of
        // 0.01 becomes 0.02 when the width doubles.
        partner.X = o.X + (pb.X - b.X) * sx;
        partner.Y = o.Y + (pb.Y - b.Y) * sy;
        // The cover's own size has to follow too.
        partner.Width = pb.Width * sx;
        partner.Height = pb.Height * sy;
    }
    /// <summary>Finalizes a drag/resize and pushes ONE undoable mutation if it moved.</summary>
    public void EndSelectedOverlayMutation()
    {
        if (!_mutationActive) return;
        // Cleared before any early return, so a stale drag state can't block later edits.
        _mutationActive = false;
        var o = SelectedOverlay;
        if (o is null) return;
        var after = OverlayDocument.Capture(o);
        // A change of NoteUserSized alone is not an edit: the flag is put back
        // and nothing is pushed.
        if (after.NoteUserSized != _mutationBefore.NoteUserSized)
        {
            var withFlag = after with { NoteUserSized = _mutationBefore.NoteUserSized };
            // Restores the flag on the overlay too, so a gesture that only flipped it leaves no
            // trace.
            if (withFlag == _mutationBefore) { o.NoteUserSized = _mutationBefore.NoteUserSized; return; }
        }
        // A gesture that changed none of these fields pushes no undo entry.
        if (after.X == _mutationBefore.X && after.Y == _mutationBefore.Y
            && after.Width == _mutationBefore.Width && after.Height == _mutationBefore.Height
            && after.ImagePng == _mutationBefore.ImagePng
            && string.Equals(after.NoteText, _mutationBefore.NoteText, StringComparison.Ordinal)
            && after.NoteFontFraction == _mutationBefore.NoteFontFraction
            && after.NoteArgb == _mutationBefore.NoteArgb
            && after.NoteBackgroundArgb == _mutationBefore.NoteBackgroundArgb
            && string.Equals(after.NoteDisplayText, _mutationBefore.NoteDisplayText, StringComparison.Ordinal))
            return;
        var cover = _mutationPartner;
        if (cover is not null && o.Kind == OverlayKind.TextEdit)
        {
            // One entry that puts both back — a replacement and its cover are one
            // thing, and undoing them one at a time would be the bug.
            var replacementBefore = _mutationBefore;
            var coverBefore = _mutationPartnerBefore;
            var coverAfter = OverlayDocument.Capture(cover);
            var replacementAfter = after;
            _overlays.PushCustom(
                () => { OverlayDocument.Restore(o, replacementBefore); OverlayDocument.Restore(cover, coverBefore); },
                () => { OverlayDocument.Restore(o, replacementAfter); OverlayDocument.Restore(cover, coverAfter); },
                "edit-text-pair");
            // The partner is cleared only on this path; Begin always sets it again.
            _mutationPartner = null;
        }
        else
        {
            // Every other kind is undone by restoring its single snapshot.
            _overlays.PushMutation(o.Id, _mutationBefore);
        }
        OnDirtyChanged();
        RaiseCommandStates();
    }

    /// <summary>Minimum size (normalized) for an overlay of the given kind on the current page.</summary>
    public (double Nw, double Nh) MinOverlaySizeNorm(PdfOverlay overlay)
    {
        var px = _renderer.PageSize(_pageIndex);
        // An unreadable page size falls back to 2% of the page in each direction.
        if (px.WidthPoints <= 0 || px.HeightPoints <= 0) return (0.02, 0.02);
        var (minW, minH) = overlay.Kind switch
        {
            OverlayKind.TextNote => (24.0, 6.0),
            OverlayKind.Freehand or OverlayKind.Highlight => (12.0, 6.0),
            _                                    => (24.0, 12.0),
        };
        // Minimums are in page points; e.g. 24 points on a 612-point-wide page is about 0.039.
        return (minW / px.WidthPoints, minH / px.HeightPoints);
    }

    public void RemoveSelectedOverlay()
    {
        var o = SelectedOverlay;
        if (o is null) return;
        // Delete is refused while the document is busy, so the undo snapshot and
        // the pending rewrite can't diverge.
        if (_isBusy) return;
        // An open crop is committed first, so it doesn't refer to a picture that is already gone.
        CommitCrop(); // a crop in progress on a picture being deleted
        // A replaced span is ONE object spanning two overlays — deleting either
        // one alone would strand the other, half-applied. So Delete takes both,
        // one Undo putting both back.
        var cover = CoverOf(o);
        if (cover is not null)
        {
            // When the removal is refused, selection, dirty state and status stay unchanged.
            if (!_overlays.RemoveGroupWithUndo([cover.Id, o.Id])) return;
        }
        else
        {
            if (!_overlays.RemoveWithUndo(o.Id)) return;
        }
        // Clearing goes through SelectOverlay so the nudge, crop and selection cleanup all run.
        SelectOverlay(null);
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
        if (DeletedAnnotationType(o.Kind) is { } deletedType)
            _analytics?.Track("annotation_deleted", Props(("type", deletedType)));
        StatusText = o.Kind switch
        {
            OverlayKind.Signature => "Signature removed.",
            OverlayKind.Highlight => "Highlight removed.",
            OverlayKind.Freehand => "Drawing removed.",
            OverlayKind.TextNote when o.IsText => "Text removed.",
            OverlayKind.Image => "Image removed.",
            OverlayKind.TextEdit => "Replaced words removed.",
            _ => "Note removed.",
        };
    }
}
