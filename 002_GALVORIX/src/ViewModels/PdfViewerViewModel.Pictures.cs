using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using Galvorix.Core.Pictures;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>Inserts the given images as one movable group at the placement target, each fitted to
    /// the page and moved into a free slot so it does not land on a picture already there. Captured for
    /// history as one step. Returns whether anything was inserted.</summary>
    private bool PlacePictures(IReadOnlyList<PictureToPlace> pictures, (int Page, double X, double Y)? at, string source)
    {
        if (!CanEditPictures || pictures.Count == 0) { Beep(); return false; }
        CommitLiveEdit();

        // No page to place on, for example with no document open, refuses the whole paste.
        if (PlacementTarget(at) is not (var pageIndex, var anchor)) { Beep(); return false; }

        var (pageW, pageH) = PageSizePoints(pageIndex);
        // A zero or negative page size would make the fitted and fractional geometry meaningless,
        // so the paste is refused.
        if (pageW <= 0 || pageH <= 0) { Beep(); return false; }

        var pageSize = new SizeD(pageW, pageH);
        var pageDisplay = new RectD(0, 0, pageW, pageH);

        // Seed the arrangement with the pictures already on the page so a new one never lands on one.
        var placed = _overlays.ForPage(pageIndex).Where(o => o.IsPicture)
            .Select(o => PictureGeometry.ToDisplay(o, pageW, pageH)).ToList();

        var items = new List<PdfOverlay>(pictures.Count);
        for (var i = 0; i < pictures.Count; i++)
        {
            var picture = pictures[i];
            var natural = new SizeD(picture.Image.Width, picture.Image.Height);
            // A size carried with the picture, such as from a copied picture, wins over the
            // natural fit, but is still shrunk to fit the page.
            var size = ImagePlacement.FittedToPage(picture.Size ?? ImagePlacement.FittedSize(natural, pageSize), pageSize);
            // Each image in one paste is offset from the anchor by its index, so a multi-image
            // paste cascades rather than stacking.
            var centre = ImagePlacement.CascadeCentre(anchor, i);
            var slot = ImagePlacement.FreeSlot(ImagePlacement.RectCentredAt(size, centre, pageDisplay), placed, pageDisplay);
            // Each new slot joins the occupied list, so later images in the same paste avoid
            // earlier ones too.
            placed.Add(slot);

            // Overlays store page fractions, while the slot is in display points.
            var (x, y, w, h) = PictureGeometry.FromDisplay(slot, pageW, pageH);
            items.Add(new PdfOverlay
            {
                Kind = OverlayKind.Image,
                PageIndex = pageIndex,
                X = x,
                Y = y,
                Width = w,
                Height = h,
                ImagePng = picture.Image.Png,
                PixelWidth = picture.Image.Width,
                PixelHeight = picture.Image.Height,
                PictureCrop = ImageCrop.Sanitized(picture.Crop),
                PictureBorder = picture.Border
            });
        }

        // A whole paste is one add, so ctrl+Z takes the lot back at once.
        _overlays.AddGroup(items);
        OnDirtyChanged();
        RaiseCommandStates();
        // A completed placement discards any pending signature image so it is not stamped again.
        _pendingSignaturePng = null;
        _pendingSignatureAspect = 0;
        // The last image inserted is the one selected.
        SelectFreshMark(items[^1], items.Count == 1
            ? "Image added. Drag it to move, drag a corner to resize, or double-click it to crop."
            : $"{items.Count} images added. Drag one to move it, drag a corner to resize, or double-click it to crop.");
        _analytics?.Track("image_inserted", Props(("source", source), ("count", items.Count)));
        RaisePictureBar();
        return true;
    }

    /// <summary>Where the next pasted or dropped image goes: the spot its pointer is over (a drop
    /// lands where it is released), otherwise the middle of the visible part of the page in view. Only
    /// ever on a page.</summary>
    private (int PageIndex, PointD Anchor)? PlacementTarget((int Page, double X, double Y)? at)
    {
        if (!HasDocument || PageCount <= 0) return null;
        if (at is { } point)
        {
            // A pointer on a page outside the document places nothing rather than clamping to
            // another page.
            if (point.Page < 0 || point.Page >= PageCount) return null;
            var (pw, ph) = PageSizePoints(point.Page);
            // The pointer position is a page fraction, clamped to 0..1 so a drop on the margin
            // still lands on the page.
            return (point.Page, PictureGeometry.ToDisplayPoint(
                Math.Clamp(point.X, 0, 1), Math.Clamp(point.Y, 0, 1), pw, ph));
        }

        // No pointer over the sheet: centre the image where the viewer is currently looking - the
        // visible page reported by the window - rather than the page this view model last rendered.
        var pageIndex = Math.Clamp(_pageIndex, 0, PageCount - 1);
        // The defaults describe the whole page as visible, used when the window reports no valid
        // visible page.
        var relVisX = 0.0; var relVisY = 0.0; var relVisW = 1.0; var relVisH = 1.0;
        // A visible page outside the document is ignored and the clamped page index is used.
        if (VisiblePageProvider?.Invoke() is (var vp, var vx, var vy, var vw, var vh) && vp >= 0 && vp < PageCount)
        { pageIndex = vp; relVisX = vx; relVisY = vy; relVisW = vw; relVisH = vh; }

        var (wPts, hPts) = PageSizePoints(pageIndex);
        var visible = PictureGeometry.ToDisplay(relVisX, relVisY, relVisW, relVisH, wPts, hPts);
        return (pageIndex, ImagePlacement.CentreOfVisiblePart(visible, new RectD(0, 0, wPts, hPts)));
    }

    /// <summary>The selected picture as clipboard JSON (its crop, display size and border) plus its
    /// cropped PNG. Null when no picture with image bytes is selected.</summary>
    public (string PictureJson, byte[] Png)? CopySelectedPicture()
    {
        if (SelectedPicture is not { ImagePng: { Length: > 0 } bytes } overlay) return null;

        // A crop dragged in is committed, not lost to the copy.
        CommitCrop();

        var (pageW, pageH) = PageSizePoints(overlay.PageIndex);
        var clip = new PictureClipboard(bytes, overlay.PictureCrop,
            new SizeD(overlay.Width * pageW, overlay.Height * pageH), overlay.PictureBorder);
        StatusText = "Image copied.";
        return (clip.ToJson(), PictureImport.CroppedPng(bytes, overlay.PictureCrop));
    }

    /// <summary>Starts cropping the selected picture while the Select tool is active. False when a crop
    /// is already running, pictures cannot be edited, or no picture is selected.</summary>
    public bool BeginCrop()
    {
        // Only one crop session may run at a time, and only under the Select tool.
        if (_crop is not null || !CanEditPictures || _tool != ViewerTool.None
            || SelectedPicture is not { } selected) return false;
        var sourceRect = PictureDisplayRect(selected);
        // The starting state is captured now so cancel can restore it and commit can journal it as
        // one step.
        _crop = new CropSession(selected, OverlayDocument.Capture(selected),
            ImageCrop.FullRect(sourceRect, selected.PictureCrop));
        StatusText = "Drag the handles to crop. Press Enter or click Done to finish, or Esc to cancel.";
        RaisePictureBar();
        RaiseRepaint();
        return true;
    }

    /// <summary>How far the kept rectangle may grow during a crop, limited by the page; the picture's
    /// own rectangle when no limit applies. Null when no crop is running.</summary>
    public RectD? CropLimit()
    {
        var editCrop = _crop;
        if (editCrop is null) return null;
        var (pageW, pageH) = PageSizePoints(editCrop.Picture.PageIndex);
        // When the page gives no limit, the crop may not grow past the picture's current
        // rectangle.
        return ImageCrop.Limit(editCrop.Full, new RectD(0, 0, pageW, pageH))
            ?? PictureDisplayRect(editCrop.Picture);
    }

    /// <summary>Shows part of the picture, given the rectangle to keep in display points. The kept
    /// rectangle is also the overlay's box, so the rendered picture is exactly what Save puts in the
    /// document.</summary>
    public void SetCropKept(RectD kept)
    {
        var editCrop = _crop;
        // An empty or inverted rectangle is ignored, leaving the last valid crop in place.
        if (editCrop is null || kept.Width <= 0 || kept.Height <= 0) return;
        var picture = editCrop.Picture;
        var (pageW, pageH) = PageSizePoints(picture.PageIndex);
        var (x, y, w, h) = PictureGeometry.FromDisplay(kept, pageW, pageH);
        // The crop fraction is taken against the full uncropped rectangle from the session start,
        // not the current box, so repeated drags do not compound.
        picture.PictureCrop = ImageCrop.Crop(kept, editCrop.Full);
        // The box moves with the crop, so the handles stay on the corners of what is visible.
        picture.X = x; picture.Y = y; picture.Width = w; picture.Height = h;
        RaisePictureBar();
        RaiseRepaint();
    }

    /// <summary>Ends the crop and, when the picture is still in the document and its geometry changed,
    /// records it as one reversible change.</summary>
    public void CommitCrop()
    {
        var editCrop = _crop;
        if (editCrop is null) return;
        // The session is cleared before journalling, so a reentrant commit or cancel finds nothing
        // to do.
        _crop = null;

        var picture = editCrop.Picture;
        // A picture deleted during the crop is not journalled, since the mutation would name an
        // overlay no longer present.
        if (_overlays.All.Contains(picture)
            && GeometryChanged(OverlayDocument.Capture(picture), editCrop.Start))
        {
            _overlays.PushMutation(picture.Id, editCrop.Start);
            OnDirtyChanged();
            RaiseCommandStates();
            _analytics?.Track("image_cropped", null);
            StatusText = "Image cropped.";
        }
        RaisePictureBar();
        RaiseRepaint();
    }

    /// <summary>Escape: puts the picture back exactly as it was.</summary>
    public void CancelCrop()
    {
        var editCrop = _crop;
        if (editCrop is null) return;
        _crop = null;
        // The change test runs before Restore, because afterwards the two states are always equal.
        var changed = GeometryChanged(OverlayDocument.Capture(editCrop.Picture), editCrop.Start);
        OverlayDocument.Restore(editCrop.Picture, editCrop.Start);
        // The document is reported dirty again only when the drag had moved or cropped the
        // picture; Restore then sets it back.
        if (changed) OnDirtyChanged();
        StatusText = "Crop cancelled.";
        RaisePictureBar();
        RaiseRepaint();
    }

    /// <summary>Quietly forgets any crop in progress and the live border edit, without journalling
    /// anything or telling the user.</summary>
    private void DropCropSession()
    {
        _crop = null;
        _liveBorderPicture = null;
    }

    private static bool GeometryChanged(OverlayDocument.OverlayState a, OverlayDocument.OverlayState b)
        => a.X != b.X || a.Y != b.Y || a.Width != b.Width || a.Height != b.Height || a.PictureCrop != b.PictureCrop;

    /// <summary>Shows the whole source of the selected picture again when no crop is in progress. One
    /// reversible edit; a no-op on a picture that is not cropped at all.</summary>
    public void ResetCrop()
    {
        // Nothing happens during a crop session, or on a picture whose crop is already the unit
        // crop.
        if (_crop is not null || !CanEditPictures || SelectedPicture is not { } picture
            || ImageCrop.IsUnit(picture.PictureCrop)) return;

        var (pageW, pageH) = PageSizePoints(picture.PageIndex);
        var reset = ImageCrop.ResetRect(
            PictureGeometry.ToDisplay(picture, pageW, pageH), picture.PictureCrop, new RectD(0, 0, pageW, pageH));
        // The state is captured before the geometry and crop are overwritten, so undo restores the
        // cropped picture as it was.
        var before = OverlayDocument.Capture(picture);
        (picture.X, picture.Y, picture.Width, picture.Height) = PictureGeometry.FromDisplay(reset, pageW, pageH);
        picture.PictureCrop = ImageCrop.Unit;
        _overlays.PushMutation(picture.Id, before);
        OnDirtyChanged();
        RaiseCommandStates();
        RaisePictureBar();
        RaiseRepaint();
        StatusText = "Crop reset.";
        _analytics?.Track("image_crop_reset", null);
    }

    /// <summary>Puts - or, with null, takes away - the border on the selected picture as one journalled
    /// edit, so undo takes the border away or puts the previous one back. Live calls (a slider drag) on
    /// the same picture less than a second apart fold into the edit taken when the drag began. A border
    /// that is set is remembered as the default.</summary>
    public void SetSelectedPictureBorder(PictureBorder? border, bool live)
    {
        if (!CanEditPictures || SelectedPicture is not { } picture) return;
        // Committing first keeps a crop in progress from being folded into the border edit's
        // captured state.
        CommitCrop(); // before the geometry is captured, or its change goes missing
        var previous = picture.PictureBorder;
        if (Equals(previous, border)) return;

        var now = DateTime.UtcNow;
        // A live call folds into the open edit only for the same picture within one second of the
        // last live call; any other call starts a fresh undo step.
        var sameDrag = live && _liveBorderPicture == picture.Id && (now - _liveBorderAt).TotalSeconds < 1;
        var before = OverlayDocument.Capture(picture);
        picture.PictureBorder = border;
        // Within a folded drag no new mutation is pushed, so a single undo returns to the border
        // from before the drag began.
        if (!sameDrag) _overlays.PushMutation(picture.Id, before);
        if (live)
        {
            _liveBorderPicture = picture.Id;
            _liveBorderAt = now;
        }
        else _liveBorderPicture = null;
        if (border is not null) BorderDefaults.Remember(border);
        OnDirtyChanged();
        RaiseCommandStates();
        RaisePictureBar();
        RaiseRepaint();
        if (!live) _analytics?.Track("picture_border_changed", Props(("on", border is not null)));
    }

    /// <summary>The bar's on/off switch: on stamps the remembered border, off takes it away.</summary>
    public void SetSelectedPictureBorderOn(bool on) => SetSelectedPictureBorder(on ? BorderDefaults.Border : null, false);

    internal Task InsertImagesFromPanelForTestsAsync() => InsertImagesFromPanelAsync();

    internal IReadOnlyList<PdfOverlay> OverlaysForTests => _overlays.All;

    // ----- placed, replaceable text -----

    /// <summary>The shared font catalogue placed text resolves its faces from.</summary>
    public static FontCatalog PlacedTextCatalog => PlacedTextFonts.Catalog;

    /// <summary>The placed-text groups read from the working bytes.</summary>
    public IReadOnlyList<PlacedTextGroup> PlacedTexts => _placedTexts;
    public IEnumerable<PlacedTextGroup> PlacedTextsForPage(int pageIndex)
    {
        foreach (var group in _placedTexts)
        {
            if (group.PageIndex == pageIndex) yield return group;
        }
    }

    /// <summary>True once the working bytes have been read into <see cref="PlacedTexts"/>; false before
    /// any document is open, and false when the group stream did not parse - in which case the marks
    /// already on the page stay exactly as the writer found them.</summary>
    public bool PlacedTextModelValid => _placedTextModelValid;

    /// <summary>A page's box and /Rotate, for the canvas overlay; a page index the box map does not
    /// hold degrades to Letter rather than throwing.</summary>
    public (RectD Box, int Rotate) PlacedTextPageBox(int pageIndex)
        => _ptPageBoxes.TryGetValue(pageIndex, out var entry) ? entry : (new RectD(0, 0, 612, 792), 0);

    /// <summary>True when the placed-text model is valid and the page exists, so a Text mode drag may
    /// draw a box.</summary>
    public bool IsPlacedTextEditablePage(int pageIndex)
        => _placedTextModelValid && pageIndex >= 0 && pageIndex < PageCount;

    /// <summary>Whether a marquee drag may begin a new mark on this page right now: refused while an
    /// OCR pass is running.</summary>
    public bool CanEditPlacedTextOn(int pageIndex) => IsPlacedTextEditablePage(pageIndex) && !IsOcrRunning;

    /// <summary>The one mark currently in an editable state, null when none is.</summary>
    public PlacedTextEditor? Editor
    {
        get => _editor;
        private set
        {
            // Reassigning the same editor would otherwise unhook and rehook Changed and raise
            // notifications for nothing.
            if (ReferenceEquals(_editor, value)) return;
            // The old editor is unhooked so an abandoned editor cannot still push changes to the
            // overlays.
            if (_editor is not null) _editor.Changed -= OnEditorChanged;
            _editor = value;
            if (_editor is not null) _editor.Changed += OnEditorChanged;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsEditingText));
            OnPropertyChanged(nameof(CurrentTextStyle));
            RaiseCommandStates();
        }
    }

    public bool IsEditingText => _editor is not null;

    /// <summary>The committed mark a plain click landed on, ready for the panel's Move / Edit.</summary>
    public PlacedTextGroup? SelectedPlacedText
    {
        get => _selectedPlacedText;
        private set
        {
            if (ReferenceEquals(_selectedPlacedText, value)) return;
            // The nudge burst is per mark, so aiming at a different one closes it.
            if (value?.Id != _selectedPlacedText?.Id) CloseNudgeBurst();
            // A selected text mark, shape or field is one thing at a time.
            if (value is not null)
            {
                ClearShapeSelection();
                ClearFieldSelection();
            }
            _selectedPlacedText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentTextStyle));
        }
    }

    /// <summary>The style the formatting controls act on: the editor's while one is editing (none for a
    /// field), otherwise the selected committed mark's, otherwise null.</summary>
    public PlacedTextStyle? CurrentTextStyle
    {
        get
        {
            // A selected mark that is no longer in the model, for example after a re-read, has no
            // style to act on.
            if (_editor is null) return _selectedPlacedText is not null && _placedTexts.Contains(_selectedPlacedText)
                ? _selectedPlacedText.Style : null;
            // A form field being edited has no placed-text style.
            return _editor.IsField ? null : _editor.Style;
        }
    }

    public TextBorder? CurrentTextBorder
    {
        get
        {
            if (_editor is null) return _selectedPlacedText is not null && _placedTexts.Contains(_selectedPlacedText)
                ? _selectedPlacedText.Border : null;
            return _editor.IsField ? null : _editor.Border;
        }
    }

    /// <summary>Whether a border applies to anything right now: an editor open, or a committed mark
    /// selected that is not a legacy mark.</summary>
    public bool CanBorderCurrentText
        => _editor is not null
           || (_selectedPlacedText is not null && _placedTexts.Contains(_selectedPlacedText) && !_selectedPlacedText.IsLegacy);

    // Every formatting edit raises this, which a mark's canvas overlay listens for.
    public event Action? PlacedTextChanged;
    private void OnEditorChanged()
    {
        OnPropertyChanged(nameof(CurrentTextStyle));
        PlacedTextChanged?.Invoke();
    }

    /// <summary>One favourites list for every caller, loaded once from the placed-text preferences.</summary>
    public TextFavorites Favorites => _favorites ??= new TextFavorites(new PreferenceFavoritesStorage(PlacedTextPreferences));

    /// <summary>The new-text defaults, persisted in the placed-text preferences so they outlive a
    /// session.</summary>
    public TextStyleDefaults StyleDefaults => _styleDefaults ??= new TextStyleDefaults(PlacedTextPreferences, PlacedTextCatalog);

    private static Galvorix.Core.Pdf.PlacedTextDisplay.ScreenCopy? BuildPlacedTextScreenCopy(byte[] bytes)
    {
        // A document without the key or object streams cannot hold placed text, so no screen copy
        // is built.
        if (!MightHoldPlacedText(bytes)) return null; // plain document: skip the PdfSharp read entirely
        // A mark whose face resolves is drawn clear; one whose face is not registered is drawn
        // visible-white.
        return Galvorix.Core.Pdf.PlacedTextDisplay.Build(bytes, (group, _) =>
            PlacedTextCatalog.Resolve(group.Style.Face) is not null
                ? Galvorix.Core.Pdf.PlacedTextDisplay.Mode.Clear
                : Galvorix.Core.Pdf.PlacedTextDisplay.Mode.VisibleWhite, PlacedTextCatalog);
    }

    /// <summary>A quick raw scan (no PdfSharp) for the placed-text key, or for object streams, where the
    /// key could be compressed out of sight.</summary>
    internal static bool MightHoldPlacedText(byte[] bytes)
    {
        var span = bytes.AsSpan();
        // Object streams can hide the key in compressed data, so their presence alone counts as a
        // maybe.
        return span.IndexOf("/BravelyText"u8) >= 0
               || span.IndexOf("/ObjStm"u8) >= 0;
    }

    /// <summary>Builds the editable model from whatever is in the working bytes right now - the page
    /// boxes, placed-text groups, shapes and fields from one read - off the UI thread, then applies the
    /// result in one step.</summary>
    /// <param name="keepShapeIdentities"> Passed straight to ApplyReadShapes.</param>
    /// <param name="notAnEdit"> Applies the result as something that is not an edit.</param>
    private async Task ReadPlacedTextFromWorkingBytesAsync(bool keepShapeIdentities = false, bool notAnEdit = false)
    {
        // The old model is cleared before the await, so nothing from the replaced bytes can be
        // edited while the parse runs.
        ClearWorkingBytesModel();

        var bytes = _renderer.CurrentBytes;
        var read = bytes is null
            ? WorkingBytesModel.None
            : await Task.Run(() => ParseWorkingBytes(bytes)).ConfigureAwait(true);

        // The apply runs on the UI thread because the await resumes on the captured context.
        if (notAnEdit) NotAnEdit(() => ApplyWorkingBytesModel(read, keepShapeIdentities));
        else ApplyWorkingBytesModel(read, keepShapeIdentities);
    }

    /// <summary>The whole parse on a background thread: the page boxes, the placed-text groups, the
    /// shapes and the form fields. Unreadable bytes give <see cref="WorkingBytesModel.None"/>; shapes
    /// that fail to read give null shapes.</summary>
    private WorkingBytesModel ParseWorkingBytes(byte[] bytes)
    {
        try
        {
            // Import mode reads the document without opening it for modification; the stream is
            // read-only.
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
            var boxes = new Dictionary<int, (RectD Box, int Rotate)>();
            for (var i = 0; i < doc.PageCount; i++)
            {
                // The rotation is normalised so every overlay measures the page the viewer is showing.
                var page = doc.Pages[i];
                // Every page gets a box, even when no placed text is read.
                boxes[i] = (PlacedTextWriter.PageBox(page), PageGeometry.NormalizeRotation(page.Rotate));
            }

            // Skipping the group read when the raw scan finds nothing avoids parsing page content
            // needlessly.
            var groups = !MightHoldPlacedText(bytes)
                ? Array.Empty<PlacedTextGroup>()
                : PlacedTextReader.Read(doc, PlacedTextCatalog);
            IReadOnlyList<ShapeModel>? shapes;
            // A shape failure is caught on its own, so it yields null shapes while boxes, text and
            // fields still apply.
            try { shapes = !MightHoldShapes(bytes) ? Array.Empty<ShapeModel>() : ShapeReader.Read(doc); }
            catch (Exception shapesError) { DiagnosticLogBuffer.Shared.Warn("shapes", "Reading shapes from the working document failed; they are left as they are.", shapesError); shapes = null; }
            return new WorkingBytesModel(true, boxes, groups, shapes, ReadFields(doc, bytes));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("placed-text", "Reading placed text from the working document failed; it is left as it is.", ex);
            // Any other failure leaves the whole model invalid, so no marquee can create text on
            // these bytes.
            return WorkingBytesModel.None;
        }
    }

    /// <summary>Back to nothing read: ends any open text interaction without committing and empties
    /// the placed-text model and page boxes.</summary>
    private void ClearWorkingBytesModel()
    {
        // An open editor belongs to the bytes being replaced.
        EndPlacedTextInteraction(commit: false);
        _placedTexts.Clear();
        _ptPageBoxes.Clear();
        _placedTextModelValid = false;
        ClearRulesCache(); // a new read supersedes any computed rules
    }

    /// <summary>The UI-thread apply of a read: the page boxes, placed-text groups, baseline, shapes and
    /// fields together. A read that parsed to nothing empties the shapes and fields rather than leaving
    /// the previous document's.</summary>
    /// <param name="keepShapeIdentities"> Passed straight to ApplyReadShapes.</param>
    private void ApplyWorkingBytesModel(WorkingBytesModel read, bool keepShapeIdentities)
    {
        if (read.Valid)
        {

            // Boxes are merged in, but the map was emptied by ClearWorkingBytesModel before the
            // read.
            foreach (var (index, box) in read.Boxes) _ptPageBoxes[index] = box;
            _placedTexts.AddRange(read.Groups);
            _placedTextModelValid = true;
        }

        // The marks as just read back are the saved baseline.
        _placedTextBaseline = new List<PlacedTextGroup>(_placedTexts);

        // On a failed read null is passed, which empties shapes and fields instead of keeping the
        // previous document's.
        ApplyReadShapes(read.Valid ? read.Shapes : null, keepShapeIdentities);
        ApplyFieldRead(read.Valid ? read.Fields : null);
        OnPropertyChanged(nameof(CurrentTextStyle));
        PlacedTextChanged?.Invoke(); // overlays redraw from the freshly adopted box map
    }

    /// <summary>After a save, takes the current placed-text model as the saved baseline, so
    /// PlacedTextDirty keeps telling the truth.</summary>
    private void MarkPlacedTextSaved()
    {
        _placedTextBaseline = new List<PlacedTextGroup>(_placedTexts);
    }

    /// <summary>New document / failed open: nothing was read, so marquee creation is off
    /// (PlacedTextModelValid false) until a document is read. Resets shapes and fields too and ends any
    /// open editor without committing.</summary>
    private void ResetPlacedText()
    {
        ResetShapes();
        EndPlacedTextInteraction(commit: false);
        _placedTexts.Clear();
        // The baseline is emptied with the model so PlacedTextDirty has nothing stale to compare
        // against.
        _placedTextBaseline = [];
        _placedTextModelValid = false;
        _ptPageBoxes.Clear();
        ResetFields();
        PlacedTextChanged?.Invoke(); // overlays redraw from the now-empty box map
    }

    /// <summary>True when the working model differs from the saved baseline, compared by reference.
    /// False while no model is valid.</summary>
    private bool PlacedTextDirty
    {
        get
        {
            if (!_placedTextModelValid) return false;
            // Identity comparison relies on edits replacing a group object instead of changing it
            // in place; a count change alone means dirty.
            if (_placedTexts.Count != _placedTextBaseline.Count) return true;
            for (var i = 0; i < _placedTexts.Count; i++)
                if (!ReferenceEquals(_placedTexts[i], _placedTextBaseline[i])) return true;
            return false;
        }
    }

    /// <summary>A copy of the working model for placed-text writes; null while no model is valid.</summary>
    internal IReadOnlyList<PlacedTextGroup>? PlacedTextsForWriter =>
        !_placedTextModelValid ? null : new List<PlacedTextGroup>(_placedTexts);

    /// <summary>Ends the open pointer gesture, commits an open editor and commits a crop in progress,
    /// so moving away never strands or loses a change.</summary>
    public void CommitLiveEdit()
    {
        // The canvas ends its gesture first, so a drag finishing now is folded into the editor or
        // crop before they commit.
        EndGestureRequested?.Invoke(); // the canvas ends its open pointer gesture on its own terms, first
        if (_editor is not null) CommitEditor();
        CommitCrop();
    }

    /// <summary>Raised when the canvas views should end any open pointer gesture.</summary>
    public event Action? EndGestureRequested;

    /// <summary>The shared end path for text editing: any open editor is abandoned by default or
    /// committed when commit is true, and the selected mark is deselected.</summary>
    private void EndPlacedTextInteraction(bool commit)
    {
        EndGestureRequested?.Invoke(); // the canvas ends its open pointer gesture on its own terms, first
        if (_editor is not null)
        {
            if (commit) CommitEditor();
            else Editor = null;
        }
        // Deselecting here also closes any nudge burst on that mark.
        SelectedPlacedText = null;
    }
}
