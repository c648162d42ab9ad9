using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using Galvorix.Core;
using Galvorix.Core.Documents;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Marks;
using Galvorix.Core.Pdf;
using Galvorix.Core.Pictures;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    private void RestoreShapes(List<ShapeModel> list, Guid? keep)
    {
        CloseShapeStream();
        // An undo snapshot taken before a save can still hold baked shapes. Leaving them out keeps
        // them from showing both as a shape and as page content.
        SetShapeModel(list.Where(s => !_bakedShapes.Contains(s.Id)).ToList());
        // A kept selection clears the overlay and placed-text selections first, so only one kind
        // of item is selected at a time.
        if (keep is { } k && _shapes.Any(s => s.Id == k))
        {
            SelectOverlay(null);
            SelectedPlacedText = null;
            SetSelectedShape(k);
        }
        else
            SetSelectedShape(null);
        AfterShapeModelChange();
    }

    private void SetShapeModel(List<ShapeModel> list)
    {
        _shapes.Clear();
        _shapes.AddRange(list);
        if (_selectedShapeId is { } id && !_shapes.Any(s => s.Id == id))
            SetSelectedShape(null);
    }

    private void AfterShapeModelChange()
    {
        OnDirtyChanged();
        RaiseCommandStates();
        OnPropertyChanged(nameof(SelectedShape));
        RaiseShapeBar();
        ShapesChanged?.Invoke();
        RaiseRepaint();
    }

    private static List<ShapeModel> ReplacedById(IReadOnlyList<ShapeModel> list, ShapeModel shape)
    {
        List<ShapeModel> result = list.ToList();
        int i = result.FindIndex(s => s.Id == shape.Id);
        if (i >= 0)
            result[i] = shape with { Source = null };
        return result;
    }

    /// <summary>
    /// Id and Source are left out of the comparison, so two shapes match by geometry and style
    /// alone. A line compares its endpoints, and any other kind compares its rect.
    /// </summary>
    private static bool SameShape(ShapeModel a, ShapeModel b)
        => a.Kind == b.Kind && a.PageIndex == b.PageIndex && a.Style.Equals(b.Style)
           && (a.IsLine ? a.Start == b.Start && a.End == b.End : a.Rect == b.Rect);

    /// <summary>
    /// The page's guide targets for shapes, in user space.
    /// </summary>
    public IReadOnlyList<GuideTarget> ShapeGuideTargets(int pageIndex)
    {
        GuideSpace space = GuideSpaceFor(pageIndex);
        IReadOnlyList<GuideTarget> guides = GuideTargetsForPage(pageIndex, space);
        if (space.Rotation == 0)
            return guides;
        // On a rotated page the boxes are mapped to user space and the baseline is dropped,
        // because a baseline measured in the rotated frame would no longer hold.
        return guides.Select(t => t with { Box = space.ToUser(t.Box), Baseline = null }).ToList();
    }

    /// <summary>
    /// Whether <paramref name="bytes"/> could hold shapes of our own: the custom key,
    /// or an object stream (where ours may be hidden).
    /// </summary>
    internal static bool MightHoldShapes(byte[] bytes)
    {
        ReadOnlySpan<byte> span = bytes;
        // A plain byte search may find a false match, which only costs an extra pass. Shapes
        // packed inside an object stream cannot be seen this way, so any object stream counts as a
        // possible match.
        return span.IndexOf("/"u8 + "BravelyShape"u8) >= 0
            || span.IndexOf("/"u8 + "ObjStm"u8) >= 0;
    }

    /// <summary>
    /// Takes the shapes read back from the file as the model, keeping the identities
    /// of shapes already known when asked to.
    /// </summary>
    private void ApplyReadShapes(IReadOnlyList<ShapeModel>? read, bool keepIdentities)
    {
        List<ShapeModel> before = _shapes.ToList();
        Guid? selected = _selectedShapeId;
        _shapes.Clear();
        _shapeSources.Clear();
        _bakedShapes.Clear();
        CloseShapeStream();
        if (read is null)
        {
            // A failed read leaves the model invalid, so ShapePlanForWriter returns null and
            // ShapesDirty stays false.
            _shapeModelValid = false;
            _shapeBaseline = [];
            SetSelectedShape(null);
            return;
        }
        Dictionary<ShapeSource, Guid>? idBySource = null;
        if (keepIdentities && before.Count > 0)
        {
            // keyed by where shapes came from, never their order
            idBySource = [];
            // The pairing gives each earlier id the place it came from in the file. A reread then
            // keeps ids even when the file lists shapes in another order.
            foreach ((Guid id, ShapeSource src) in ShapeBinding.Pair(before, read).Sources)
                idBySource[src] = id;
        }
        foreach (ShapeModel shape in read)
        {
            ShapeModel kept = shape;
            // Only a shape whose source matched an earlier one keeps the old id and z. Without
            // keepIdentities, every read shape counts as new.
            if (idBySource is { } && shape.Source is { } source && idBySource.TryGetValue(source, out Guid id))
                kept = shape with { Id = id };
            else
                // a new shape, or one the pairing could not place, goes on top
                _shapeZ[kept.Id] = _overlays.NextZ();
            _shapes.Add(kept);
            if (kept.Source is { } src)
                _shapeSources[kept.Id] = src;
        }
        _shapeModelValid = true;
        _shapeBaseline = _shapes.ToList();
        // The earlier selection survives only if its id is still in the model after the read.
        SetSelectedShape(selected is { } sel && _shapes.Any(x => x.Id == sel) ? selected : null);
        ShapesChanged?.Invoke();
    }

    private void ResetShapes()
    {
        _shapes.Clear();
        _shapeBaseline = [];
        _shapeSources.Clear();
        _bakedShapes.Clear();
        _shapeModelValid = false;
        _armedShape = null;
        CloseShapeStream();
        SetSelectedShape(null);
        ShapesChanged?.Invoke();
    }

    private bool ShapesDirty
    {
        get
        {
            // Before a read succeeds, the model is not known to match the file, so nothing counts
            // as unsaved.
            if (!_shapeModelValid) return false;
            if (_shapes.Count != _shapeBaseline.Count) return true;
            // Equal records still count as changed when they are different instances, because
            // every edit creates a new record with "with".
            for (int i = 0; i < _shapes.Count; i++)
                if (!ReferenceEquals(_shapes[i], _shapeBaseline[i]))
                    // positions count too: a reorder keeps the count
                    return true;
            return false;
        }
    }

    internal ShapeWritePlan? ShapePlanForWriter()
    {
        if (!_shapeModelValid) return null;
        List<ShapeModel> models = _shapes.ToList();
        List<ShapeModel> bound = models
            .Select(m => m with { Source = _shapeSources.TryGetValue(m.Id, out ShapeSource? src) ? src : null })
            .ToList();
        // where they stack now, not where they were read
        Dictionary<Guid, long> z = new(models.Count);
        foreach (ShapeModel m in models)
            z[m.Id] = ShapeZ(m.Id);
        // LiveModels holds the exact instances handed over. The baseline set when the save
        // succeeds then equals them by reference, and edits made during the save still count as
        // dirty.
        return new ShapeWritePlan(bound, z) { LiveModels = models };
    }

    private void MarkShapesSaved(ShapeWritePlan? plan)
    {
        // With no binding, the write is treated as not placing shapes. Sources and baseline are
        // left alone, so the shapes stay dirty.
        ShapeBinding? binding = plan?.Binding;
        if (binding is null) return;
        // adopt the new sources first: the next pass binds against these
        _shapeSources.Clear();
        foreach ((Guid id, ShapeSource src) in binding.Sources)
            _shapeSources[id] = src;
        // A baked shape now lives in the page content, so it is removed from the model.
        // _bakedShapes also keeps it out of later restores, as RestoreShapes shows.
        if (plan!.Baked.Count > 0)
        {
            _bakedShapes.UnionWith(plan.Baked);
            SetShapeModel(_shapes.Where(s => !_bakedShapes.Contains(s.Id)).ToList());
        }
        // the baseline is what was written, with the baked ones left out as they now live on the page
        _shapeBaseline = (plan.LiveModels ?? _shapes).Where(s => !_bakedShapes.Contains(s.Id)).ToList();
        RaiseShapeBar();
        ShapesChanged?.Invoke();
    }

    /// <summary>
    /// A copy of the bytes with our shapes hidden, for the screen; null when there can be none
    /// or hiding them fails.
    /// </summary>
    private static byte[]? HideOurShapes(byte[] bytes)
    {
        if (!MightHoldShapes(bytes)) return null;
        // A failure is logged and the unhidden bytes are shown, so the document still opens.
        try { return ShapeDisplay.ScreenCopy(bytes, null); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("shapes", "Hiding the shapes from the screen copy failed; they may show twice.", ex); return null; }
    }

    private void ShiftShapes(int firstPage, int delta)
    {
        Dictionary<ShapeModel, ShapeModel> moved = new(ReferenceEqualityComparer.Instance);
        // The reference-keyed map makes one shared instance map to one new instance, so a shape
        // held by both the model and the baseline stays the same object in each. ShapesDirty
        // compares by reference, so a page move alone does not make the shapes dirty.
        ShapeModel Convert(ShapeModel m) => m.PageIndex >= firstPage ? (moved.TryGetValue(m, out ShapeModel? done) ? done : moved[m] = m with { PageIndex = m.PageIndex + delta }) : m;
        List<ShapeModel> list = _shapes.Select(Convert).ToList();
        // The baseline goes through the same Convert, so it moves in step with the model and its
        // entries remain the very objects in _shapes.
        _shapeBaseline = _shapeBaseline.Select(Convert).ToList();
        _shapes.Clear();
        _shapes.AddRange(list);
        ShapesChanged?.Invoke();
    }

    /// <summary>Shapes whose mark is already on the page, left to that mark.</summary>
    internal IReadOnlyCollection<Guid> BakedShapesForTests => _bakedShapes;

    /// <summary>Where each known shape's mark sits in the file.</summary>
    internal IReadOnlyDictionary<Guid, ShapeSource> ShapeSourcesForTests => _shapeSources;

    /// <summary>Whether the shape model differs from what is written, for tests.</summary>
    internal bool ShapesDirtyForTests => ShapesDirty;

    private async Task<StampOverlays.Adopted?> LoadWorkingBytesAsync(byte[] bytes, IEnumerable<string> takenIds)
    {
        StampOverlays.Adopted? adopted = await ReadStampsAsync(bytes, takenIds);

        // The renderer gets the copy with the adopted stamps taken out, so they are not drawn
        // twice beside their overlays.
        await _renderer.LoadAsync(adopted?.WorkingBytes ?? bytes);
        return adopted;
    }

    private static async Task<StampOverlays.Adopted?> ReadStampsAsync(byte[] bytes, IEnumerable<string> takenIds)
    {
        StampOverlays.Adopted? adopted = null;
        // the reading runs off the UI thread
        if (StampReader.MightHoldStamps(bytes))
        {
            // copy the ids now, before the reading leaves the UI thread
            List<string> taken = takenIds.ToList();
            try { adopted = await Task.Run(() => StampOverlays.Adopt(bytes, taken)); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("pictures", "Reading the pictures and signatures saved as marks failed; they are left as the file has them.", ex); }
        }
        if (adopted is not null && adopted.Left > 0)
            DiagnosticLogBuffer.Shared.Info("pictures", $"A reopen left {adopted.Left} saved picture or signature marks as the file has them.");
        return adopted;
    }

    /// <summary>
    /// Records a signature placed in this session by its stamp id, so knowing that needs
    /// no reread of the file.
    /// </summary>
    private void NoteSignaturePlaced(PdfOverlay signature)
    {
        if (signature.Kind == OverlayKind.Image)
            _signaturesPlacedThisSession.Add(signature.StampId);
    }

    /// <summary>
    /// Whether any signature in the working document was placed in this session,
    /// decided without asking the renderer for the file.
    /// </summary>
    internal bool SignedThisSession()
        => _overlays.All.Any(o => o.Kind == OverlayKind.Image && _signaturesPlacedThisSession.Contains(o.StampId));

    /// <summary>
    /// Picks up the stamps found in a file: they become overlays and leave the working copy,
    /// so every save still writes at most one of each, and reopening a saved file cannot double it.
    /// </summary>
    private void JoinAdoptedStamps(StampOverlays.Adopted? adopted)
    {
        if (adopted is null)
            return;

        _overlays.AddFromFile(adopted.Overlays.Select(a => a.Overlay));
        // Remember each signature's tint from the ink the file holds.
        foreach (StampOverlays.AdoptedOverlay a in adopted.Overlays)
            if (a.CapturedInk is { } ink && a.Color is { } color && a.Overlay.ImagePng is { } png)
                RememberSignatureTint(png, ink, color);
        List<ShapeModel> shapes = _shapes.ToList();
        // Pages are visited in ascending order and items in file order, each taking the next z.
        // That rebuilds the file's stacking within each page.
        foreach ((int pageIndex, IReadOnlyList<StampOrderItem> items) in adopted.PageOrder.OrderBy(kv => kv.Key))
        {
            foreach (StampOrderItem item in items)
                switch (item.Kind)
                {
                    case StampOrderKind.Stamp:
                        // An ordinal past the list is skipped, not thrown on.
                        if (item.Ordinal < adopted.Overlays.Count)
                            adopted.Overlays[item.Ordinal].Overlay.Z = _overlays.NextZ();
                        break;
                    case StampOrderKind.Shape:
                        // only a shape still on the same page takes its place in the file's order
                        if (_shapeModelValid && item.Ordinal < shapes.Count
                            && shapes[item.Ordinal].PageIndex == pageIndex)
                            _shapeZ[shapes[item.Ordinal].Id] = _overlays.NextZ();
                        break;
                    case StampOrderKind.Native:
                        if (_nativeByOrdinal.TryGetValue(item.Ordinal, out PdfOverlay? native)
                            && native.PageIndex == pageIndex)
                            native.Z = _overlays.NextZ();
                        break;
                }
        }
        _overlays.StackByZ();

        // Picked-up stamps are already in the file, so they count as saved.
        MarkMarksSaved();
        ShapesChanged?.Invoke();
        RaiseRepaint();
    }

    public IDocumentOpeningHost? OpeningHost { get; set; }

    public bool IsOpeningDocument => _takingHandedOpen || _opensInFlight > 0;

    /// <summary>The open document's path, or the one being opened while an open runs.</summary>
    public string? DocumentFilePath => _currentPath ?? (IsOpeningDocument ? _openingPath : null);

    internal string? DraftId => _docId;

    private void BeginOpening(string? path = null)
    {
        // A counter, not a flag, because opens can overlap. The path is cleared only when the last
        // open ends.
        _opensInFlight++;
        _openFailure = null;
        if (path is not null)
            _openingPath = path;
    }

    private void EndOpening()
    {
        if (_opensInFlight > 0)
            _opensInFlight--;
        if (!IsOpeningDocument)
            _openingPath = null;
    }

    /// <summary>
    /// Whether the open was taken care of elsewhere (another tab, or a refusal to leave
    /// unsaved work), so this viewer must not open it.
    /// </summary>
    private async Task<bool> OpenedElsewhereAsync(string? path, Func<PdfViewerViewModel, Task> open)
    {
        IDocumentOpeningHost? host = OpeningHost;
        if (host is not null)
        {
            // Showing an already-open path in its own tab wins over everything else.
            if (path is not null && host.ShowOpenDocument(path))
                return true;
            // An empty, idle viewer opens the document itself and needs no confirmation.
            if (!HasDocument && !IsOpeningDocument)
                return false;
            PdfViewerViewModel? target = host.ViewerForNewDocument(this);
            if (target is not null && !ReferenceEquals(target, this))
            {
                await HandOpenAsync(host, target, path, open);
                return true;
            }
        }
        // True means the user refused to leave unsaved work, so the open is stopped.
        return !await ConfirmLeaveUnsavedAsync();
    }

    private async Task HandOpenAsync(IDocumentOpeningHost host, PdfViewerViewModel target, string? path, Func<PdfViewerViewModel, Task> open)
    {
        // The target is marked as opening before the call, so its DocumentFilePath reports the
        // path while the open runs.
        target._takingHandedOpen = true;
        target._openingPath = path;
        target._openFailure = null;
        try { await open(target); }
        finally
        {
            target._takingHandedOpen = false;
            if (!target.IsOpeningDocument)
                target._openingPath = null;
        }
        if (target.HasDocument)
            return;

        // the open failed in the other viewer: show its outcome here
        string? failure = target._openFailure;
        string? notice = target.Notice;
        host.OpenAbandoned(target, this);
        if (failure is not null)
            StatusText = failure;
        if (!string.IsNullOrEmpty(notice))
            Notice = notice;
    }

    public async Task OpenPlacedAsync(string path, string source)
    {
        // A live edit is committed first, so the unsaved check and any handoff see it.
        CommitLiveEdit();
        if (await OpenedElsewhereAsync(path, v => v.OpenPathAsync(path, source)))
            return;
        await OpenPathAsync(path, source);
    }

    internal Task CloseDocumentFromTabAsync() => CloseDocumentAsync();

    internal void ReloadSignatureLibrary() => ReloadLibrary();

    internal ViewerShared SharedWithOtherTabs() => new(_signatureSync, Favorites, DefaultPdfApp);

    internal void ShareHistoryStore(DocumentHistoryStore store) => _historyStore = store;

    internal void ReleaseForClosedTab()
    {
        OpeningHost = null;
        // Detaching the handler lets a closed tab's viewer be collected and stops it reacting to
        // sign-out.
        if (_account is not null && _signedOutAccountHandler is not null)
            _account.SignedOutAccount -= _signedOutAccountHandler;
        _signedOutAccountHandler = null;
    }

    /// <summary>The alignment of the text being edited or the selected placed text, if any.</summary>
    public TextBoxAlignment? CurrentTextAlignment
    {
        get
        {
            if (_editor is not null)
                return _editor.IsField ? null : _editor.Alignment;
            // A selection that is no longer in _placedTexts counts as nothing selected.
            return _selectedPlacedText is { } group && _placedTexts.Contains(group) ? group.Alignment : null;
        }
    }

    private void ApplyTextAlignChange(TextStyleChange change)
    {
        if (_editor is not null)
        {
            if (_editor.IsField || !_editor.ApplyAlignment(change))
                return;
            TrackAlignChange(change, typing: true);
            RaiseTextAlignChanged();
            return;
        }
        PlacedTextGroup? group = _selectedPlacedText;
        if (group is null || !_placedTexts.Contains(group))
            return;
        TextBoxAlignment alignment = change.ApplyToAlignment(group.Alignment);
        PlacedTextGroup realigned = PlacedTextBuilder.Realigned(group, alignment, PlacedTextPageBox(group.PageIndex).Item1, PlacedTextCatalog);
        // If the realignment returned the same group or came back empty, nothing is recorded or
        // tracked.
        if (ReferenceEquals(realigned, group) || realigned.Members.Count == 0)
            return;
        ReplacePlacedTextKeepingSelection(group, realigned, true);
        TrackAlignChange(change, typing: false);
        RaiseTextAlignChanged();
    }

    private void TrackAlignChange(TextStyleChange change, bool typing)
    {
        Dictionary<string, object> properties = change.AnalyticsProperties(typing).ToDictionary(kv => kv.Key, kv => kv.Value);
        _analytics?.Track("text_style_changed", properties);
    }

    private void RaiseTextAlignChanged()
    {
        OnPropertyChanged(nameof(CurrentTextAlignment));
        PlacedTextChanged?.Invoke();
        RaiseRepaint();
    }

    /// <summary>The text block being edited; dropped once the document bytes change.</summary>
    public TextBlockSelection? EditTextBlock
    {
        get
        {
            // The edit block is compared with the bytes by reference. Any new bytes array, even
            // one with equal content, drops the edit block.
            if (_editBlock is not null && _editBlockBytes != _renderer.CurrentBytes)
            {
                _editBlock = null;
                _editBlockBytes = null;
            }
            return _editBlock;
        }
    }

    /// <summary>
    /// The text layers of all pages, or null while any page in the range is still missing;
    /// those pages are requested.
    /// </summary>
    private IReadOnlyList<ITextLayer>? TextLayersCovering(int from, int to)
    {
        if (!HasDocument || PageCount <= 0)
            return null;
        int first = Math.Clamp(Math.Min(from, to), 0, PageCount - 1);
        int last = Math.Clamp(Math.Max(from, to), 0, PageCount - 1);
        // The array is sized to the whole document. Pages outside the range that are not cached
        // get the empty layer, and only pages inside the range make the result null.
        ITextLayer[] layers = new ITextLayer[PageCount];
        bool missing = false;
        for (int i = 0; i < PageCount; i++)
        {
            ITextLayer? layer = CachedTextLayer(i);
            if (layer is null && i >= first && i <= last)
            {
                missing = true;
                // This is fire-and-forget. The caller asks again once the layer arrives.
                _ = TextLayerAsync(i);
            }
            layers[i] = layer ?? TextLayer.Empty;
        }
        return missing ? null : layers;
    }

    public bool HasTextLayers(int from, int to)
    {
        if (!HasDocument || PageCount <= 0)
            return false;
        int first = Math.Clamp(Math.Min(from, to), 0, PageCount - 1);
        int last = Math.Clamp(Math.Max(from, to), 0, PageCount - 1);
        for (int i = first; i <= last; i++)
            if (CachedTextLayer(i) is null)
                return false;
        return true;
    }

    /// <summary>
    /// Loads the text layers of the pages in the range; false when one fails or the document
    /// changed meanwhile.
    /// </summary>
    public async Task<bool> EnsureTextLayersAsync(int from, int to)
    {
        if (!HasDocument || PageCount <= 0)
            return false;
        byte[]? bytes = _renderer.CurrentBytes;
        int first = Math.Clamp(Math.Min(from, to), 0, PageCount - 1);
        int last = Math.Clamp(Math.Max(from, to), 0, PageCount - 1);
        for (int i = first; i <= last; i++)
            if (await TextLayerAsync(i) is null)
                return false;
        // Comparing by reference shows whether the document was replaced while the layers loaded,
        // for example from 0 to 3 across a reload.
        return bytes == _renderer.CurrentBytes;
    }

    private NormRect SegmentBox(TextSegment segment)
    {
        RectD bounds = segment.Bounds;
        PageGeometry.Box box = PageBoxOf(segment.PageIndex);
        (double left, double top, double width, double height) = NativeMarks.FromUserRect(bounds, in box);
        return new NormRect(left, top, width, height);
    }
}
