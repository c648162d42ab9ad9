using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using BravelyAccountGtk;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    /// <summary>
    /// Apply the typed replacement to the editor's held text selection. The old text is covered with a whiteout;
    /// unless the replacement is blank, the new text is laid over it. Nothing is written until Save.
    /// </summary>
    public void CommitTextEdit(string replacement, double? fontPtsOverride = null)
    {
        TextEditSelection? held = _editSelection;
        if (held is null || !HasDocument)
        {
            return;
        }
        int page = held.PageIndex;
        if (page < 0 || page >= PageCount)
        {
            return;
        }
        PdfRenderService.SizeInfo size = _renderer.PageSize(page);
        if (size.WidthPoints <= 0 || size.HeightPoints <= 0)
        {
            return;
        }

        string? newText = string.IsNullOrWhiteSpace(replacement) ? null : replacement.Trim();
        // A pair id is minted only when new text will be laid down. The whiteout and its
        // replacement share it, which is how CoverOf finds the cover of a replacement. A plain
        // cover gets no id.
        string? pairId = newText is null ? null : TextEditGeometry.NewPairId();

        // The whiteout covers the old glyph box with 1.5pt to spare on every side.
        double coverX = 1.5 / size.WidthPoints;
        // The 1.5pt margin is turned into page fractions per axis. On a 612 x 792pt page that is
        // 1.5/612 ≈ 0.00245 across and 1.5/792 ≈ 0.00189 down.
        double coverY = 1.5 / size.HeightPoints;
        double left = Math.Clamp(held.Bbox.X - coverX, 0, 1);
        double top = Math.Clamp(held.Bbox.Y - coverY, 0, 1);
        // The upper bound 1 - left keeps the right edge on the page. The lower bound 0.001 means a
        // zero-width selection still yields a visible cover.
        double width = Math.Clamp(held.Bbox.Width + coverX * 2, 0.001, 1 - left);
        // The same rule applies vertically: the bottom edge never passes the page, and the height
        // never drops below 0.001.
        double height = Math.Clamp(held.Bbox.Height + coverY * 2, 0.001, 1 - top);

        var fresh = new List<PdfOverlay>
        {
            new()
            {
                Kind = OverlayKind.Whiteout, PageIndex = page,
                X = left, Y = top, Width = width, Height = height, PairId = pairId,
            },
        };

        if (!string.IsNullOrEmpty(newText))
        {
            // This is the glyph box height in points. A box 0.02 of a 792pt page tall is 15.84pt,
            // and the 0.92 factor below turns that into about 14.6pt.
            double glyphPt = held.Bbox.Height * size.HeightPoints;
            // An explicit size wins, then the size the editor chose, then the run's own size, then one
            // taken from the glyph box.
            double fontPts = fontPtsOverride ?? TextEditFontSizePts ?? (held.FontPts > 0 ? held.FontPts : Math.Max(4, glyphPt * 0.92));
            // Whichever source wins, the size ends up between 4 and 400 points.
            fontPts = Math.Clamp(fontPts, 4, 400);
            string fontName = held.FontName ?? "Helvetica";
            // System UI face names collapse to one name for measuring. NoteFace is left null for
            // them further down.
            if (Galvorix.Core.Fonts.MacFaces.IsSystemName(fontName))
            {
                fontName = ".AppleSystemUIFont";
            }
            Galvorix.Core.Text.TextFont font = NativeMarks.FontOf(fontName, fontPts, PlacedTextFonts.MarkCatalog);
            double pageW = size.WidthPoints;
            double pageH = size.HeightPoints;
            RectD oldBox = PictureGeometry.ToDisplay(held.Bbox.X, held.Bbox.Y, held.Bbox.Width, held.Bbox.Height, pageW, pageH);
            RectD pageBox = new(0, 0, pageW, pageH);
            // The baseline is a fraction measured from the page bottom, and (1 - baseline) * pageH
            // flips it to top-down display points. A baseline of 0.25 on a 792pt page lands at y =
            // 594. Values at or outside 0 and 1 count as unknown, and the rect is then placed from
            // the old box alone.
            double baseline = held.BaselineYNorm;
            // A known baseline keeps the new text on the line the old text sat on.
            var (editX, editY, editW, editH) = PictureGeometry.FromDisplay(
                baseline > 0 && baseline < 1
                    ? TextEditGeometry.ReplacementRect(newText, oldBox, pageBox, font, new PointD(oldBox.MinX, (1 - baseline) * pageH))
                    : TextEditGeometry.ReplacementRect(newText, oldBox, pageBox, font),
                pageW,
                pageH);

            fresh.Add(new PdfOverlay
            {
                Kind = OverlayKind.TextEdit, PageIndex = page,
                X = Math.Clamp(editX, 0, 1), Y = Math.Clamp(editY, 0, 1),
                Width = editW, Height = editH, PairId = pairId,
                NoteText = newText,
                NoteFace = Galvorix.Core.Fonts.MacFaces.IsSystemName(fontName) ? null : fontName,
                NoteFontFraction = fontPts / pageH,
                NoteArgb = NativeMarks.Argb(held.InkHex ?? "#000000", 255),
                NoteDisplayText = NativeMarks.DisplayLines(newText, font, editW * pageW),
            });
        }

        // Added as one group so the cover and the new text undo and move together.
        _overlays.AddGroup(fresh);
        // The held selection is dropped here, so a second commit without a new selection returns
        // at the first check.
        ForgetHeldTextEdit();
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
        _analytics?.Track("text_edit_used", Props(("action", string.IsNullOrEmpty(newText) ? "delete" : "edit"),
            ("scope", TextBlockSelection.ScopeName(held.Scope)), ("lines", 1)));
        OnboardingSignals?.Fire("first_edit");
        StatusText = string.IsNullOrEmpty(newText) ? "Text covered. Save to keep the change." : "Text replaced. Save to keep the change.";
    }

    private PdfOverlay? CoverOf(PdfOverlay replacement)
    {
        // Only a TextEdit carrying a pair id has a cover. The match also requires the same page,
        // so an equal id on another page is ignored.
        if (replacement is null || replacement.Kind != OverlayKind.TextEdit || replacement.PairId is not { } id) return null;
        return _overlays.All.FirstOrDefault(o =>
            o.Kind == OverlayKind.Whiteout && o.PairId == id && o.PageIndex == replacement.PageIndex);
    }

    /// <summary>
    /// Word and run geometry for the local highlight snap, read from the page's text layer off the UI thread.
    /// A page whose words cannot be read simply does not snap.
    /// </summary>
    public async System.Threading.Tasks.Task PrepareHighlightSnapAsync(int pageIndex)
    {
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount) return;
        // The cache is already built for this page, so there is nothing to read.
        if (_highlightTextPage == pageIndex && _highlightText is not null) return;
        // This records the latest request. A later call for another page overwrites it, and the
        // earlier call then discards its result at the check after the await.
        _highlightTextPending = pageIndex;
        PdfWordService.PageWords words;
        try
        {
            words = await _words.GetPageAsync(pageIndex).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "pdf",
                $"highlight_word_extract_failed page={pageIndex} message={LogRedaction.Redact(ex.Message)}",
                ex);
            // An empty word list still builds a selection, so a failed page shows no snap instead
            // of an error.
            words = PdfWordService.PageWords.Empty; // snapping is an enhancement, not a prerequisite
        }
        // The page count is checked again because the document may have been reopened with fewer
        // pages while the words were read.
        if (_highlightTextPending != pageIndex || pageIndex >= PageCount) return; // document changed mid-flight
        var frame = words.Frame;
        var working = words.Words;
        // On a turned page the word boxes are mapped into display space before the runs are built,
        // so snapping follows what the user sees.
        if (frame.IsTurned)
        {
            working = words.Words
                .Select(w => w with { Rect = frame.ToDisplay(w.Rect) })
                .ToList();
        }
        // The ratio is width over height: 612/792 ≈ 0.773 for a portrait letter page. A turned
        // page takes it from the frame box instead. A zero height falls back to 1.0.
        double ratio = frame.IsTurned
            ? (frame.Box.Uh > 0 ? frame.Box.Uw / frame.Box.Uh : 1.0)
            : (PageSizePoints(pageIndex) is var (pw, ph) && ph > 0 ? pw / ph : 1.0);

        _highlightText = TextRunSelection.Build(working, ratio);
        _highlightFrame = frame;
        _highlightTextPage = pageIndex;
        RaiseRepaint();
    }

    /// <summary>The word-snapped lines of an in-progress drag, in working (widget) space.</summary>
    public IReadOnlyList<NormRect> HighlightRunsFor(int pageIndex, double ax, double ay, double bx, double by)
    {
        if (_highlightText is null || _highlightTextPage != pageIndex) return [];
        PdfWordService.ReadingFrame frame = _highlightFrame;
        // The drag ends come in display space and go back into the frame space the runs were built
        // in. Each resulting run is then mapped out again below.
        var (dx, dy) = frame.FromDisplay(ax, ay);
        var (dx2, dy2) = frame.FromDisplay(bx, by);
        IReadOnlyList<SearchNormRect> runs = _highlightText.RunsFor(dx, dy, dx2, dy2);
        if (runs.Count == 0) return [];
        var result = new NormRect[runs.Count];
        for (int i = 0; i < runs.Count; i++)
        {
            SearchNormRect world = frame.ToDisplay(runs[i]);
            result[i] = new NormRect(world.X, world.Y, world.W, world.H);
        }
        return result;
    }

    /// <summary>
    /// Corners of THIS page's snapped highlight. The cache names its page, so a reused selection on another
    /// page never outlines this one (mirrors <see cref="HighlightRunsFor"/>).
    /// </summary>
    private IReadOnlyList<PointD[]>? SnappedRunCorners(int pageIndex)
    {
        // The corners are used only when the cached frame belongs to this page. Any other page
        // gets null, and its highlight is placed without quads.
        PointD[]? corners = (_highlightTextPage == pageIndex) ? _highlightFrame.RunCorners : null;
        return corners is null ? null : [corners];
    }

    /// <summary>Place one highlight per snapped line, grouped so they move and undo together.</summary>
    public void PlaceHighlightRuns(IReadOnlyList<NormRect> runs)
    {
        if (!HasDocument || runs is null || runs.Count == 0) return;
        IReadOnlyList<PointD[]>? corners = SnappedRunCorners(_pageIndex);
        // A single line goes through PlaceHighlight, which also selects it and switches to Select.
        // Several lines are grouped and left unselected.
        if (runs.Count == 1)
        {
            PlaceHighlight(runs[0], corners);
            return;
        }
        // One overlay per line, kept as a unit: the whole passage moves or comes off together.
        var overlays = new List<PdfOverlay>(runs.Count);
        foreach (NormRect r in runs)
        {
            overlays.Add(new PdfOverlay
            {
                Kind = OverlayKind.Highlight, PageIndex = _pageIndex,
                X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
                HighlightColor = SelectedHighlightArgb,
                HighlightQuads = corners,
            });
        }
        _overlays.AddGroup(overlays);
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
        OnboardingSignals?.Fire("first_edit");
        StatusText = $"Highlighted {runs.Count} lines. Use Select to adjust one, or Undo to take them all back.";
    }

    private void OpenWordLayer(byte[] bytes)
    {
        // New bytes make every cached word layer stale. Setting pending to -1 makes any read still
        // in flight discard its result on return.
        _words.Open(bytes);
        _highlightText = null;
        _highlightTextPage = -1;
        _highlightTextPending = -1;
        _highlightFrame = default;
    }

    /// <inheritdoc cref="PlaceHighlight(NormRect,IReadOnlyList{PointD[]})"/>
    public void PlaceHighlight(NormRect rect) => PlaceHighlight(rect, null);

    /// <summary>The shared body; the passed corners are the committed snap shape, or null off that path.</summary>
    private void PlaceHighlight(NormRect rect, IReadOnlyList<PointD[]>? corners)
    {
        if (!HasDocument) return;

        PdfOverlay placed = new()
        {
            Kind = OverlayKind.Highlight, PageIndex = _pageIndex,
            X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height,
            // Place with the SELECTED colour so the right-panel swatches are how marks get recoloured too.
            HighlightColor = SelectedHighlightArgb,
            HighlightQuads = corners,
        };
        _overlays.Add(placed);
        OnDirtyChanged();
        RaiseCommandStates();
        OnboardingSignals?.Fire("first_edit");
        SelectFreshMark(placed,
            "Highlight added. Drag it to move, drag a corner to resize, or press the trash to remove it.");
    }

    // ----------------------------- Ink ---------------------------------------

    /// <summary>Stroke thickness in points for the next freehand drawing. Remembered.</summary>
    public double InkWeight
    {
        // Set values are snapped to a known weight, so neither a stored nor a passed value can be unbounded.
        get { return _inkWeight ??= InkWeights.Remembered(PlacedTextPreferences); }
        set
        {
            // Round-tripping through the name snaps any value, including NaN or a huge number, to
            // one of the known weights.
            double clamped = InkWeights.FromStored(InkWeights.Name(value));
            // An equal weight changes nothing: the preference is not rewritten and no event fires.
            if (_inkWeight is double current && Math.Abs(current - clamped) < 1e-9) return;
            _inkWeight = clamped;
            InkWeights.Remember(PlacedTextPreferences, clamped);
            OnPropertyChanged(nameof(InkWeight));
            _analytics?.Track("ink_weight_changed", Props(("weight", InkWeights.Name(clamped))));
        }
    }

    /// <summary>
    /// Lay down one freehand stroke. Its box is inflated by half the stroke weight on each side, so a line along
    /// the bounds edge is not clipped and a tap still leaves a visible mark. Refused while OCR runs.
    /// </summary>
    /// <param name="points">The stroke, in page-normalised 0..1 space with Y increasing downward.</param>
    public void PlaceInkStroke(IReadOnlyList<(double X, double Y)> points)
    {
        if (!HasDocument || points is null || points.Count == 0) return;
        if (IsOcrRunning) { Beep(); return; }
        PdfRenderService.SizeInfo geom = _renderer.PageSize(_pageIndex);
        if (geom.WidthPoints <= 0 || geom.HeightPoints <= 0) return;

        double weight = InkWeight;
        // Half a stroke of room on every side: round caps reach past the path by half the width.
        double pad = Math.Max(1.0, weight / 2.0);
        double padX = pad / geom.WidthPoints, padY = pad / geom.HeightPoints;

        // The points are read twice each for min and max, so the box is the tight bounds of the
        // stroke plus the padding.
        double x0 = points.Min(p => p.X) - padX, y0 = points.Min(p => p.Y) - padY;
        double x1 = points.Max(p => p.X) + padX, y1 = points.Max(p => p.Y) + padY;
        // The floor of 1e-6 keeps the divisions below finite.
        double width = Math.Max(1e-6, x1 - x0), height = Math.Max(1e-6, y1 - y0);

        // Re-expressed inside the padded box, still 0..1 across it.
        var local = points.Select(p => new PointD((p.X - x0) / width, (p.Y - y0) / height)).ToList();

        PdfOverlay stroke = new()
        {
            Kind = OverlayKind.Freehand, PageIndex = _pageIndex,
            X = x0, Y = y0, Width = width, Height = height,
            InkPaths = [local],
            InkWeight = weight, InkArgb = SelectedInkArgb,
        };
        _overlays.Add(stroke);
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
        OnboardingSignals?.Fire("first_edit");
        StatusText = "Drawing added. Use Select to move, resize, or remove it.";
    }

    /// <summary>
    /// Settle into Select with a new mark chosen, so the next pointer acts on it (move, resize, or remove)
    /// rather than birthing a second one.
    /// </summary>
    private void SelectFreshMark(PdfOverlay placed, string status)
    {
        Tool = ViewerTool.None;
        SelectOverlay(placed);
        RaiseRepaint();
        StatusText = status;
    }

    /// <summary>
    /// Model surface for automation: ask for a note's text and place it with its top-left at the normalised
    /// point on <paramref name="pageIndex"/>.
    /// </summary>
    public Task AddTextNoteAtAsync(int pageIndex, double normX, double normY) =>
        PlaceTextBoxAtAsync(pageIndex, normX, normY, isText: false);

    private async Task PlaceTextBoxAtAsync(int pageIndex, double normX, double normY, bool isText)
    {
        // The isText flag picks which prompt supplies the text. If that prompt is unset, nothing
        // is placed.
        Func<string?, Task<string?>>? provider = isText ? TextItemProvider : TextNoteProvider;
        if (!HasDocument || provider is null) return;
        if (pageIndex < 0 || pageIndex >= PageCount) return;

        string? text = await provider(null).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(text)) return;               // cancelled or blank: no-op

        // Only the upper bound can have changed while the prompt was open, so only it is checked
        // again.
        if (pageIndex >= PageCount) return;                        // document may have changed while asking
        PdfRenderService.SizeInfo geom = _renderer.PageSize(pageIndex);
        if (geom.WidthPoints <= 0 || geom.HeightPoints <= 0) return;

        // Clamped top-left: a click near the right or bottom edge still yields an on-page note.
        double x = Math.Clamp(normX, 0.0, 1.0), y = Math.Clamp(normY, 0.0, 1.0);

        // Size the box to its text now, so the on-screen note and the committed one agree.
        NoteGeometry.NoteBox box = NoteGeometry.Measure(
            text,
            NoteGeometry.DefaultFraction(geom.HeightPoints),
            0,
            geom.WidthPoints,
            geom.HeightPoints);

        PdfOverlay placed = new()
        {
            Kind = OverlayKind.TextNote, PageIndex = pageIndex,
            X = Math.Clamp(x, 0.0, Math.Max(0.0, 1.0 - box.WidthFraction)),
            Y = Math.Clamp(y, 0.0, Math.Max(0.0, 1.0 - box.HeightFraction)),
            Width = box.WidthFraction, Height = box.HeightFraction,
            NoteText = text,
            NoteFontFraction = box.FontFraction,
            NoteDisplayText = box.DisplayText,
            // A bare text item has no background; a note draws its panel.
            NoteBackgroundArgb = isText ? 0u : DefaultNoteBackgroundArgb,
            IsText = isText,
        };

        _overlays.Add(placed);
        OnDirtyChanged();
        RaiseCommandStates();
        _analytics?.Track("annotation_added", Props(("kind", isText ? "text" : "note")));
        OnboardingSignals?.Fire("first_edit");
        SelectFreshMark(placed, isText
            ? "Text added. Drag it to move, drag a corner to resize, or press the trash to remove it."
            : "Note added. Drag it to move, drag a corner to resize, or press the trash to remove it.");
    }

    /// <summary>
    /// Ask the window front for a drawn signature. A cancelled capture is a no-op; one marked to be saved goes
    /// to the library first. With a field ready for signing the drawing goes straight into it; otherwise it
    /// becomes a pending signature that the next click on the page places.
    /// </summary>
    private async Task CaptureSignatureAsync()
    {
        if (!HasDocument || CaptureSignatureProvider is null) return;
        (byte[] Png, double Aspect, bool Save)? captured = await CaptureSignatureProvider().ConfigureAwait(true);
        if (captured is null) return;
        var (png, aspect, save) = captured.Value;
        // The library save happens before the field check, so a signature marked to keep is stored
        // whether it goes into a field or waits for a click.
        if (save) SaveCapturedSignature(png);

        // If signing into the field fails, the drawing falls through and is held for the next
        // click.
        if (FieldForSigning is { } signable && SignIntoField(signable, png, "sign_menu"))
        {
            _analytics?.Track("signature_drawn", Props(("saved_to_library", save)));
            return;
        }

        // No field to sign into: the next click on the page places it.
        _pendingSignaturePng = png;
        _pendingSignatureAspect = aspect;
        Tool = ViewerTool.Signature;
        _analytics?.Track("signature_drawn", Props(("saved_to_library", save)));
    }

    /// <summary>
    /// Keep a freshly drawn signature in the library and, when account sync is set up, push it to the account copy too.
    /// </summary>
    private void SaveCapturedSignature(byte[] png)
    {
        // The label number is the current library count plus one.
        string label = $"Signature {_signatures.Count() + 1}";
        SavedSignature? saved = _signatures.Save(png, label, null, "drawn");
        if (saved is null) return;
        ReloadLibrary();

        // The push runs off the UI thread and is not awaited. The reload afterwards goes back
        // through the UI dispatcher, because ReloadLibrary touches view state.
        if (_signatureSync is not null)
            _ = Task.Run(async () =>
            {
                await _signatureSync.PushNewAsync(saved.Id, png, label, "drawn").ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(ReloadLibrary);
            });
    }

    /// <summary>
    /// Start the send path. Refused when the document forbids changes or no one is signed in; resumes the send
    /// when fields are already placed, otherwise arms field placement.
    /// </summary>
    private void SendForSignature()
    {
        if (!HasDocument) return;
        // Edits made since the last save travel with the document rather than being asked to save first.
        CommitLiveEdit();

        if (!_permissions.CanModify)
        {
            Notice = "This document doesn't allow changes, so it can't be sent for signature.";
            return;
        }
        if (_account is not { IsSignedIn: true })
        {
            Notice = "Sign in to send this document for signature. Everything else stays available.";
            return;
        }

        // Fields already placed: nothing is left to arrange, so the send resumes by itself.
        if (_placedFields.Count > 0)
        {
            // The send task is not awaited. Its failures are caught and reported inside
            // PlaceSignatureFieldsAndSendAsync.
            _ = PlaceSignatureFieldsAndSendAsync();
            return;
        }

        // Nothing placed yet: arm field placement.
        Tool = ViewerTool.SignatureField;
        Notice = "Pick what the box collects, drag it where it goes, then choose Continue.";
    }

    /// <summary>
    /// Host hook for signing-history UI: build a <see cref="SignSessionClient"/> on the account's session token
    /// and pass it to the injected provider.
    /// </summary>
    private void OpenHistory()
    {
        if (_account is not { IsSignedIn: true }) { Notice = "Sign in to see documents you've sent for signature."; return; }
        if (SignHistoryProvider is null) return;
        _analytics?.Track("history_opened");
        var client = new SignSessionClient(_account.GetSessionTokenAsync);
        SignHistoryProvider(client);
    }

    /// <summary>Lets signing views record a product event through the host's analytics.</summary>
    internal void TrackProductEvent(string eventName) => _analytics?.Track(eventName);

    /// <summary>
    /// Turn the placed fields into the send request and start the send: the document is flattened as it
    /// stands on screen and handed to the send dialog.
    /// </summary>
    public async Task PlaceSignatureFieldsAndSendAsync()
    {
        // The fields are read before the placed set is cleared. Every return below leaves them
        // cleared and field placement disarmed.
        List<SignField> fields = SignFieldWire.ToCreateFields(_placedFields);
        ClearPlacedFields();
        Tool = ViewerTool.None;
        Notice = null;
        if (fields.Count == 0) return;
        if (!HasDocument || _account is not { IsSignedIn: true }) return;
        // The signer downloads exactly these bytes, so pending edits are committed first.
        CommitLiveEdit();
        if (SendForSignatureProvider is null) return;
        byte[]? sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes is null)
        {
            return;
        }
        // Asked before any flattening or network work; cancelling leaves the open file untouched.
        if (!await ConfirmSignaturePreservingSaveAsync(sourceBytes).ConfigureAwait(true)) return;
        IsBusy = true;
        StatusText = "Preparing your signing link…";
        try
        {
            // Bytes pass forward only: flatten what is on screen and send it; nothing is written back to disk.
            byte[] flattened = await _signer.FlattenAsync(
                sourceBytes, _overlays, _formEdits, PlacedTextsForWriter, false);
            string filename = _currentPath is null ? "document.pdf" : Path.GetFileName(_currentPath);
            // Make sure the sender may send before the client is built.
            bool senderAccessGranted = EnsureSendAccessAsync is not null
                && await EnsureSendAccessAsync(CancellationToken.None).ConfigureAwait(true);
            var client = new SignSessionClient(_account.GetSessionTokenAsync);
            // The client is told that access was only just granted, and only when the access check
            // ran and succeeded.
            if (senderAccessGranted) client.MarkGrantJustLanded();
            var sendVm = new SendForSignatureViewModel(
                client, flattened, filename, PageCount, fields, _analytics, OnboardingSignals, TeamDocumentIdForSigning);
            sendVm.DiagnosticPhaseChanged += OnSignSessionPhaseChanged;
            sendVm.ViewHistoryRequested += OpenHistory;
            StatusText = $"{filename} — {PageCount} page{(PageCount == 1 ? "" : "s")}";
            BeginSendDialog();
            // The inner finally unhooks both handlers and ends the dialog state even when the
            // provider throws. The outer catch then reports the failure.
            try
            {
                await SendForSignatureProvider(sendVm).ConfigureAwait(true);
            }
            finally
            {
                sendVm.DiagnosticPhaseChanged -= OnSignSessionPhaseChanged;
                sendVm.ViewHistoryRequested -= OpenHistory;
                _activeSignSessionPhase = null;
                EndSendDialog();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("signature", $"send_for_signature_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            StatusText = "Couldn't start the signing request. Please try again.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Library signature PNG bytes for a saved record (for the panel's thumbnail image).</summary>
    public byte[]? ReadSignaturePng(SavedSignature sig) => _signatures.ReadPng(sig);

    /// <summary>Apply a saved signature: straight into a field ready for signing, otherwise on the next click.</summary>
    public void ApplySavedSignature(SavedSignature sig)
    {
        if (!HasDocument) return;
        byte[]? png = _signatures.ReadPng(sig);
        if (png is null || png.Length == 0) { StatusText = "That signature couldn't be loaded."; return; }
        if (FieldForSigning is { } signable && SignIntoField(signable, png, "sign_menu"))
            return;

        // Held as a pending signature: the next click on the page places it.
        _pendingSignaturePng = png;
        // The library keeps no aspect, so a fixed 2.5:1 width-to-height is assumed.
        _pendingSignatureAspect = 2.5; // library signatures get a landscape box
        Tool = ViewerTool.Signature;
        _analytics?.Track("signature_drawn", Props(("from_library", true)));
    }

    /// <summary>Delete a signature from the library.</summary>
    public async void DeleteSavedSignature(SavedSignature sig)
    {
        if (sig is null) return;
        // Account-backed signatures are removed only after the server confirms.
        if (_signatureSync is not null)
        {
            // With sync set up, the local entry is dropped only through the sync path. A failed
            // delete leaves the library as it was and shows the failure.
            if (await _signatureSync.DeleteAsync(sig).ConfigureAwait(true))
            { SignatureSyncError = null; ReloadLibrary(); }
            else
            {
                // Surface the failure rather than swallowing it, so the user knows the remove did not reach the account.
                SignatureSyncError = SignatureDeleteSyncFailed;
                StatusText = SignatureDeleteSyncFailed;
            }
            return;
        }
        if (_signatures.Delete(sig.Id)) ReloadLibrary(); // local-only: nothing remote exists or is needed
    }

    /// <summary>
    /// Pull this account's cloud signatures into the local library. A no-op when no account sync is set up;
    /// it only pulls and never pushes.
    /// </summary>
    public async Task SyncLibraryAsync()
    {
        if (_signatureSync is null) return;
        SignatureSyncsRunning(+1);
        try
        {
            bool changed = await _signatureSync.SyncAsync();
            // The error is cleared only when the server was actually reached. An offline pass
            // leaves any earlier error showing.
            if (_signatureSync.LastSyncReachedServer) SignatureSyncError = null;
            if (changed) ReloadLibrary();
        }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("sync", "SyncLibraryAsync signature sync failed", ex); }
        finally { SignatureSyncsRunning(-1); }
    }

    /// <summary>True while a signature sync is underway, so the panel can say so.</summary>
    public bool IsSyncingSignatures { get => _isSyncingSignatures; private set => SetField(ref _isSyncingSignatures, value); }

    /// <summary>The last sync failure to show, or null when the library is in step with the account.</summary>
    public string? SignatureSyncError { get => _signatureSyncError; private set => SetField(ref _signatureSyncError, value); }

    /// <summary>
    /// Count a sync in, and back out. A counter rather than a bool so a manual refresh landing on top of the
    /// automatic first sync does not clear the indicator while the other is still running.
    /// </summary>
    private void SignatureSyncsRunning(int delta)
    {
        // The counter never goes below zero, so an unmatched -1 cannot leave it negative and wedge
        // the indicator.
        _signatureSyncs = Math.Max(0, _signatureSyncs + delta);
        IsSyncingSignatures = _signatureSyncs > 0;
    }

    private void PlaceSignatureCentered(byte[] png, double aspect)
    {
        PdfRenderService.SizeInfo geom = _renderer.PageSize(_pageIndex);
        if (geom.WidthPoints <= 0) return;
        double w = 0.38;
        // Height follows the aspect in points. With w = 0.38 on a 612 x 792pt page at 2.5:1, h =
        // 0.38 * 612 / 2.5 / 792 ≈ 0.117. An aspect of zero or less falls back to 2.5.
        double h = w * geom.WidthPoints / (aspect <= 0 ? 2.5 : aspect) / geom.HeightPoints;
        _overlays.Add(new PdfOverlay
        {
            Kind = OverlayKind.Signature, PageIndex = _pageIndex,
            X = (1 - w) / 2.0, Y = Math.Clamp(0.7, 0.0, Math.Max(0.0, 1 - h)), Width = w, Height = h,
            ImagePng = png,
        });
        OnDirtyChanged();
        RaiseCommandStates();
    }

    public void PlaceSignatureAt(double normX, double normY)
    {
        byte[]? png = _pendingSignaturePng;
        if (png is null || !HasDocument) return;
        if (IsOcrRunning) { Beep(); return; }

        double aspect = _pendingSignatureAspect;
        // The pending signature and tool are cleared before the page size is checked, so a page
        // with no size drops the pending signature without placing it.
        _pendingSignaturePng = null;
        _pendingSignatureAspect = 0;
        Tool = ViewerTool.None;

        PdfRenderService.SizeInfo geom = _renderer.PageSize(_pageIndex);
        if (geom.WidthPoints <= 0) return;
        double w = 0.38;
        // This is the same sizing as PlaceSignatureCentered: 0.38 of the page width, with height
        // taken from the aspect.
        double h = w * geom.WidthPoints / (aspect <= 0 ? 2.5 : aspect) / geom.HeightPoints; // natural draw size

        // Centre the signature on the click, clamped so it never sticks out of the page.
        PdfOverlay placed = new()
        {
            Kind = OverlayKind.Signature, PageIndex = _pageIndex,
            X = Math.Clamp(normX - w / 2, 0.0, 1.0 - w),
            Y = Math.Clamp(normY - h / 2, 0.0, Math.Max(0.0, 1.0 - h)),
            Width = w, Height = h,
            ImagePng = png,
        };
        // The mark is added, recorded as placed, then selected, so the next pointer acts on it
        // rather than placing another.
        _overlays.Add(placed);
        NoteSignaturePlaced(placed);
        SelectOverlay(placed);
        OnDirtyChanged();
        RaiseCommandStates();
        StatusText = "Signature placed. Drag it to move, drag a corner to resize, or use Replace to swap it.";
    }
}
