using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.ViewModels;

// Page rotation, and shape state, drawing, selection and edits. ShapeModel and ShapeStyle are
// immutable records, so every change replaces the model. Shape edits are whole-model snapshot
// steps: ChangeShapes and ApplyShapeStyleChange push a step whose undo and redo both restore the
// full list.
public sealed partial class PdfViewerViewModel
{
    public async Task RotatePageAsync(RotateDirection direction, string source, int? pageIndex = null)
    {
        if (!CanRotatePages) { Beep(); return; }
        int index = pageIndex ?? Math.Clamp(_pageIndex, 0, PageCount - 1);
        var bytes = _renderer.CurrentBytes;
        if (index < 0 || index >= PageCount || bytes is null) { Beep(); return; }
        // Pending live edits, crops and held text are committed or dropped first, so nothing stays
        // in flight against the old page box while the bytes are replaced.
        CommitLiveEdit();
        CommitCrop();
        SelectOverlay(null);
        SelectedPlacedText = null;
        ClearShapeSelection();
        ClearFieldSelection();
        ForgetHeldTextEdit();
        CloseNudgeBurst();
        EnsurePageIds();
        // The step keys the page by its id rather than its index, so undo still finds the page
        // after pages are moved, inserted or removed.
        object token = _pageIds[index];
        int before = PageGeometry.NormalizeRotation(PlacedTextPageBox(index).Item2);
        int after = PageRotate.Rotated(before, direction);
        SessionTrail.Mark("pages", $"rotate start page={index} before={before} after={after} pages={PageCount}");
        IsBusy = true;
        try
        {
            byte[]? turned;
            try
            {
                // The turn runs off the UI thread; ConfigureAwait(true) brings the rest back to
                // the UI context that owns the renderer and overlays.
                turned = await Task.Run(() => TurnedBytes(bytes, index, after)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any failure in the turn is logged and handled like a refused rotation, so the
                // user gets a beep and status text, not an exception.
                DiagnosticLogBuffer.Shared.Warn("pages", $"rotate_failed page={index}", ex);
                turned = null;
            }
            // Comparing by reference catches a document replaced while the turn ran off the UI
            // thread, so bytes turned from an older document are never loaded over a newer one.
            if (turned is null || bytes != _renderer.CurrentBytes)
            {
                StatusText = "Couldn't rotate the page.";
                Beep();
                return;
            }
            var (beforeStates, afterStates) = await ApplyTurnAsync(turned, index, after, null).ConfigureAwait(true);
            var step = new RotateStep(token, before, after, direction, beforeStates, afterStates);
            // Undo and redo are queued as page steps rather than run directly, because replaying a
            // turn is async and must not overlap another page step.
            _overlays.PushCustom(() => QueuePageStep(() => ReplayTurnAsync(step, true)),
                                 () => QueuePageStep(() => ReplayTurnAsync(step, false)), RotateStepKind);
            RaiseCommandStates();
            _analytics?.Track("page_rotated", Props(new (string, object)[]
            {
                ("direction", PageRotate.EventDirection(direction)),
                ("source", source),
            }));
            StatusText = $"Page {index + 1} rotated {PageRotate.EventDirection(direction)}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static byte[]? TurnedBytes(byte[] bytes, int index, int rotate)
    {
        using var document = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        // SetRotation returning false means the page could not be turned, and null tells the
        // caller to beep.
        if (!PageRotate.SetRotation(document, index, rotate, PlacedTextFonts.MarkCatalog)) return null;
        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }

    private static TurnSnapshot Snap(PdfOverlay o) =>
        new TurnSnapshot(OverlayDocument.Capture(o), o.InkPaths, o.HighlightQuads, o.PixelWidth, o.PixelHeight);

    private static void Put(PdfOverlay o, TurnSnapshot s)
    {
        OverlayDocument.Restore(o, s.State);
        o.InkPaths = s.Paths;
        o.HighlightQuads = s.Quads;
        o.PixelWidth = s.PixelWidth;
        o.PixelHeight = s.PixelHeight;
    }

    /// <summary>Loads the turned bytes and turns the page's overlays and fields with it. With
    /// <paramref name="exact"/> the overlays get those recorded states back instead.</summary>
    private async Task<(IReadOnlyDictionary<PdfOverlay, TurnSnapshot> Before, IReadOnlyDictionary<PdfOverlay, TurnSnapshot> After)> ApplyTurnAsync(
        byte[] turned, int index, int toRotation, IReadOnlyDictionary<PdfOverlay, TurnSnapshot>? exact)
    {
        var fromBox = PageBoxOf(index);
        var crop = PlacedTextPageBox(index).Item1;
        // Snapshots are taken before the load so the undo step holds each overlay exactly as it
        // was on the unturned page.
        var before = _overlays.All.Where(o => o.PageIndex == index).ToList().ToDictionary(o => o, Snap);
        await _renderer.LoadAsync(turned, default).ConfigureAwait(true);
        // The cached box must take the new rotation before PageBoxOf is read again, or toBox would
        // equal fromBox and nothing would turn.
        _ptPageBoxes[index] = (crop, toRotation);
        var toBox = PageBoxOf(index);
        var after = new Dictionary<PdfOverlay, TurnSnapshot>();
        foreach (var overlay in _overlays.All.Where(o => o.PageIndex == index))
        {
            // On replay the recorded snapshot is put back rather than turned again, so repeated
            // undo and redo never pile up rounding drift on marks.
            if (exact is not null && exact.TryGetValue(overlay, out var snapshot))
            {
                Put(overlay, snapshot);
                // The native state is turned from the box after the snapshot is restored, since
                // the snapshot's state still carries the unturned page.
                if (overlay.NativeState is { } state)
                    overlay.NativeState = PageTurns.TurnState(state, overlay.Kind, overlay.NoteFace, in fromBox, in toBox, PlacedTextFonts.MarkCatalog);
            }
            else TurnWithItsPage(overlay, fromBox, toBox);
            after[overlay] = Snap(overlay);
        }
        for (int i = 0; i < _placedFields.Count; i++)
        {
            // Placed fields count pages from one, so page index 0 matches Page 1.
            if (_placedFields[i].Page == index + 1)
                _placedFields[i] = PageTurns.TurnField(_placedFields[i], in fromBox, in toBox);
        }
        // Cached field stacks were built for the old box and are dropped so they are rebuilt for
        // the turned page.
        _fieldStacks.Clear();
        InvalidateInkMasks();
        // A replay runs the structure refresh as not an edit, so undoing or redoing a turn never
        // records a fresh step of its own.
        if (exact is not null) NotAnEdit(() => AfterPageStructureChanged(index));
        else AfterPageStructureChanged(index);
        MarkPageStepApplied(RotateStepKind);
        return (before, after);
    }

    private async Task ReplayTurnAsync(RotateStep step, bool undone)
    {
        if (IsOcrRunning) { Beep(); return; }
        // The page is found by its token again because its index may have changed since the step
        // was pushed; a page gone from the document skips the replay.
        int index = _pageIds.IndexOf(step.Token);
        var bytes = _renderer.CurrentBytes;
        // Bytes missing or a page out of range leave the step a silent no-op rather than beeping
        // during undo.
        if (bytes is null || index < 0 || index >= PageCount) return;
        int target = undone ? step.Before : step.After;
        var turned = await Task.Run(() => TurnedBytes(bytes, index, target)).ConfigureAwait(true);
        if (turned is null) return;
        await ApplyTurnAsync(turned, index, target, undone ? step.BeforeStates : step.AfterStates).ConfigureAwait(true);
        StatusText = undone
            ? $"Page {index + 1} turned back."
            : $"Page {index + 1} rotated {PageRotate.EventDirection(step.Direction)}.";
    }

    internal Task RotatePageForTestsAsync(RotateDirection direction, int? pageIndex = null, string source = "menu") =>
        RotatePageAsync(direction, source, pageIndex);

    /// <summary>The current model.</summary>
    public IReadOnlyList<Galvorix.Core.Shapes.ShapeModel> Shapes => _shapes;

    public IReadOnlyList<Galvorix.Core.Shapes.ShapeModel> ShapesForPage(int pageIndex) =>
        _shapes.Where(s => s.PageIndex == pageIndex).ToList();

    /// <summary>False when the engine read failed, which locks every shape action.</summary>
    public bool ShapeModelValid => _shapeModelValid;

    public bool CanEditShapes => HasDocument && _permissions.CanModify && !_isFindOpen && !IsOcrRunning;

    /// <summary>The kind the next drag draws, or null when the Shape tool is off.</summary>
    public ShapeKind? ArmedShape => _tool == ViewerTool.Shape ? _armedShape : null;

    /// <summary>The selected shape, read by the inspector.</summary>
    public Galvorix.Core.Shapes.ShapeModel? SelectedShape
        => _selectedShapeId is { } id ? _shapes.FirstOrDefault(s => s.Id == id) : null;

    /// <summary>The Shape tool's remembered style, created on first use.</summary>
    public ShapeDefaults ShapeDefaults =>
        _shapeDefaults ??= new ShapeDefaults(PlacedTextPreferences);

    public long ShapeZ(Guid id) => _shapeZ.TryGetValue(id, out var z) ? z : 0L;

    public List<StackedMark> PageMarkStack(int pageIndex) =>
        MarkStack.Merge(_overlays.ForPage(pageIndex).ToList(), ShapesForPage(pageIndex), ShapeZ);

    /// <summary>The style bar for the selected shape, or null when none shows.</summary>
    public ShapeBarState? ShapeBar
    {
        get
        {
            // The bar shows only with no tool active, find closed and a document open, so drawing
            // or finding hides the inspector.
            var shape = SelectedShape;
            if (shape is null || _tool != ViewerTool.None || _isFindOpen || !HasDocument) return null;
            return ShapeBarState.Show(shape.Kind, shape.Style.FittedTo(shape.Kind));
        }
    }

    private void RaiseShapeBar()
    {
        var bar = ShapeBar;
        // The change is raised only when the bar state differs, which keeps slider drags from
        // flooding the view with property changes.
        if (Equals(bar, _lastShapeBar)) return;
        _lastShapeBar = bar;
        OnPropertyChanged(nameof(ShapeBar));
    }

    public string? ShapeHint => ArmedShape is { } kind ? ShapeKinds.DrawHint(kind) : null;

    public (RectD, int) ShapePageBox(int pageIndex) => PlacedTextPageBox(pageIndex);

    public ShapeCanvasMap? ShapeMapFor(int pageIndex, double widthPx, double heightPx)
    {
        var (box, rotation) = ShapePageBox(pageIndex);
        return ShapeCanvasMap.For(box, rotation, widthPx, heightPx);
    }

    public event Action? ShapesChanged;

    internal event Action<string, IReadOnlyDictionary<string, object>>? ShapeEventTracked;

    private void TrackShape(string name, IReadOnlyDictionary<string, object> properties)
    {
        _analytics?.Track(name, properties.ToDictionary(kv => kv.Key, kv => kv.Value));
        ShapeEventTracked?.Invoke(name, properties);
    }

    /// <summary>Arms the Shape tool with <paramref name="kind"/>.</summary>
    public void ArmShape(ShapeKind kind)
    {
        if (!CanEditShapes) { Beep(); return; }
        CommitLiveEdit();
        _pendingSignaturePng = null;
        _pendingSignatureAspect = 0;
        _armedShape = kind;
        // Tool is already Shape, so setting it would raise nothing; the three properties are
        // raised by hand so the view picks up the new kind.
        if (_tool == ViewerTool.Shape)
        {
            OnPropertyChanged(nameof(ArmedShape));
            OnPropertyChanged(nameof(ShapeHint));
            OnPropertyChanged(nameof(Tool));
        }
        else Tool = ViewerTool.Shape;
        ClearShapeSelection();
        StatusText = ShapeKinds.DrawHint(kind);
    }

    private void OnToolChangedForShapes(ViewerTool tool)
    {
        if (tool != ViewerTool.Shape)
        {
            // The status is cleared only while it still shows this kind's draw hint, so a later
            // message is left alone.
            if (_armedShape is { } kind && StatusText == ShapeKinds.DrawHint(kind)) StatusText = "";
            _armedShape = null;
        }
        // Any tool other than none drops the shape selection, which matches ShapeBar hiding under
        // a tool.
        if (tool != ViewerTool.None) ClearShapeSelection();
        OnPropertyChanged(nameof(ArmedShape));
        OnPropertyChanged(nameof(ShapeHint));
        RaiseShapeBar();
    }

    /// <summary>The style the next drag draws with: the Shape tool's remembered choices, kept to
    /// what the kind has.</summary>
    public ShapeStyle NewShapeStyle(ShapeKind kind) => ShapeDefaults.Style.FittedTo(kind);

    /// <summary>Stages a shape drag: drawing off, nothing selected, a page in range. False when no
    /// kind is armed, which quietly turns the Shape tool off.</summary>
    public bool BeginShapeDraw(int pageIndex)
    {
        // A drag with no armed kind turns the tool off instead of beeping.
        if (ArmedShape is null) { Tool = ViewerTool.None; return false; }
        if (!CanEditShapes || !_shapeModelValid || _isBusy || pageIndex < 0 || pageIndex >= PageCount)
        {
            Beep();
            return false;
        }
        CommitLiveEdit();
        SelectOverlay(null);
        SelectedPlacedText = null;
        ClearShapeSelection();
        return true;
    }

    /// <summary>A drag that drew nothing legible: back to no tool.</summary>
    public void AbandonShapeDraw()
    {
        Tool = ViewerTool.None;
        StatusText = "Shape cancelled.";
    }

    /// <summary>Places a drawn shape as one undoable step and leaves it selected.
    /// Drawing drops the armed tool, so each shape takes one drag and lands selected.</summary>
    public void PlaceShape(Galvorix.Core.Shapes.ShapeModel shape, bool dragged)
    {
        if (!CanEditShapes || !_shapeModelValid) { Beep(); return; }
        // Source is cleared and the style fitted to the kind, so a placed shape never keeps fields
        // that the kind lacks.
        var placed = shape with { Style = shape.Style.FittedTo(shape.Kind), Source = null };
        // The z value comes from the overlay counter so shapes and overlays share one stacking
        // order in PageMarkStack.
        _shapeZ[placed.Id] = _overlays.NextZ();
        var next = _shapes.ToList();
        next.Add(placed);
        // The tool is dropped before ChangeShapes so the tool-change handler clearing the
        // selection runs first and the new shape stays selected.
        Tool = ViewerTool.None;
        ChangeShapes(next, null, placed.Id);
        TrackShape("shape_added", ShapeAnalytics.Added(placed.Kind, dragged));
        StatusText = placed.IsLine
            ? $"{ShapeKinds.Name(placed.Kind)} added. Drag it to move, drag an end to reshape, or press Delete to remove it."
            : $"{ShapeKinds.Name(placed.Kind)} added. Drag it to move, drag a corner to resize, or press Delete to remove it.";
    }

    /// <summary>Which shape a click at a canvas point selects: the topmost one under the pointer.
    /// List order puts the most recently placed one on top.</summary>
    public Galvorix.Core.Shapes.ShapeModel? HitTestShape(int pageIndex, Galvorix.Core.Geometry.PointD pagePoint, double scale)
    {
        // Walking the list from its end makes the most recently placed shape win when shapes
        // overlap.
        for (int i = _shapes.Count - 1; i >= 0; i--)
        {
            var shape = _shapes[i];
            if (shape.PageIndex == pageIndex && shape.Hits(pagePoint, scale)) return shape;
        }
        return null;
    }

    public void SelectShape(Guid? id)
    {
        // An id that is not in the list selects nothing rather than leaving a dangling selection.
        if (id is not null && !_shapes.Any(s => s.Id == id.Value)) id = null;
        if (id is not null)
        {
            if (_editor is not null) CommitLiveEdit();
            SelectOverlay(null);
            SelectedPlacedText = null;
        }

        SetSelectedShape(id);
        if (id is not null)
        {
            var shape = SelectedShape!;
            StatusText = shape.IsLine
                ? $"{ShapeKinds.Name(shape.Kind)} selected. Drag it to move, drag an end to reshape, or press Delete to remove it."
                : $"{ShapeKinds.Name(shape.Kind)} selected. Drag it to move, drag a corner to resize, or press Delete to remove it.";
        }
    }

    private void ClearShapeSelection() => SetSelectedShape(null);

    private void SetSelectedShape(Guid? id)
    {
        // Selecting the same shape again returns early so the open style stream and nudge burst
        // survive a repeat click.
        if (_selectedShapeId == id) return;
        CloseNudgeBurst();
        if (id is not null) ClearFieldSelection();
        _selectedShapeId = id;
        // Changing the selection closes the style stream, so a slider drag on a new shape never
        // revises the previous shape's step.
        CloseShapeStream();
        OnPropertyChanged(nameof(SelectedShape));
        RaiseShapeBar();
        ShapesChanged?.Invoke();
        RaiseRepaint();
    }

    /// <summary>Commits a shape adjust as one undoable edit: the whole model before and after.
    /// Returns false when nothing changed. <paramref name="keepSelected"/> is false when the shape
    /// left the selection, for example moved off its page.</summary>
    public bool ApplyShapeEdit(Galvorix.Core.Shapes.ShapeModel after, bool keepSelected, string status)
    {
        int index = _shapes.FindIndex(s => s.Id == after.Id);
        if (index < 0 || !CanEditShapes) return false;
        // An adjust that changed nothing pushes no step, so undo never lands on an empty edit.
        if (SameShape(_shapes[index], after)) return false;
        var next = _shapes.ToList();
        // Source is cleared as in PlaceShape, so an edited model never carries its source into the
        // list.
        next[index] = after with { Source = null };
        ChangeShapes(next, keepSelected ? after.Id : null, after.Id);
        StatusText = status;
        return true;
    }

    /// <summary>Removes a shape as one undoable edit.</summary>
    public bool DeleteShape(Guid id)
    {
        if (!CanEditShapes || _isBusy) return false;
        int index = _shapes.FindIndex(s => s.Id == id);
        if (index < 0) return false;
        var kind = _shapes[index].Kind;
        var next = _shapes.ToList();
        next.RemoveAt(index);
        ChangeShapes(next, null, null);
        StatusText = $"{ShapeKinds.Name(kind)} removed.";
        return true;
    }

    /// <summary>Deletes the selected shape as an undoable edit. The Delete key calls this.</summary>
    public bool DeleteSelectedShape() => SelectedShape is { } shape && DeleteShape(shape.Id);

    /// <summary>Applies an inspector style change to the selected shape and routes it through the
    /// undo machinery according to what the change meant: a live change, like a slider drag, opens
    /// one step that following live changes revise; a discrete change, like a clicked swatch or a
    /// preset, is one undoable step. The Shape tool remembers each change for new shapes.</summary>
    public void ApplyShapeStyleChange(ShapeStyleChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (!(CanEditShapes && SelectedShape is { } shape)) return;
        // Overlay work since the style step opened means that step is already buried, so the next
        // live change must close that stream and open a new one above it.
        if (_openShapeStyleStep is not null && (_overlays.UndoDepth != _openShapeStyleDepth || !change.IsLive)) CloseShapeStream();
        var edit = ShapeStyleEdits.Apply(shape, change, _shapeStream, DateTime.UtcNow);
        // Defaults remember the change before the switch, so even a change that only remembers
        // still affects new shapes.
        ShapeDefaults.Remember(change, edit.Applied);
        switch (edit.Kind)
        {
            case ShapeStyleEditKind.None:
                return;
            case ShapeStyleEditKind.Amended:
                if (_openShapeStyleStep is { } open)
                {
                    var revisedList = ReplacedById(_shapes, edit.Shape);
                    SetShapeModel(revisedList);
                    // The open step's after list is replaced, not pushed again, so a whole slider
                    // drag undoes as one step back to the value before the drag.
                    open.After = revisedList.ToList();
                    AfterShapeModelChange();
                    return;
                }
                // With no open step a revised edit falls through and opens a new step like any
                // other change.
                break;
        }

        var before = _shapes.ToList();
        var next = ReplacedById(_shapes, edit.Shape);
        SetShapeModel(next);
        var step = new ShapeStep(before, next.ToList(), shape.Id);
        PushShapeStep(step);
        if (change.IsLive)
        {
            _openShapeStyleStep = step;
            // The undo depth is recorded so a later live change can tell whether other work was
            // pushed on top of this step.
            _openShapeStyleDepth = _overlays.UndoDepth;
        }
        else
        {
            _openShapeStyleStep = null;
            _openShapeStyleDepth = -1;
        }
        AfterShapeModelChange();
        if (edit.SendsAnalytics) TrackShape("shape_style_changed", ShapeAnalytics.StyleChanged(change));
    }

    private void CloseShapeStream()
    {
        _shapeStream.Close();
        _openShapeStyleStep = null;
        _openShapeStyleDepth = -1;
    }

    private void ChangeShapes(List<Galvorix.Core.Shapes.ShapeModel> next, Guid? keep, Guid? select)
    {
        // Any structural shape change ends the live style stream first, so a later slider drag
        // cannot revise a step lying below this one.
        CloseShapeStream();
        // The list is copied because the model is replaced, and the step must hold its own before
        // and after lists.
        var before = _shapes.ToList();
        SetShapeModel(next);
        PushShapeStep(new ShapeStep(before, next.ToList(), keep));
        if (select is not null) SelectOverlay(null);
        if (select is not null) SelectedPlacedText = null;
        // Selection goes to the id only if that shape is still in the new list; otherwise nothing
        // stays selected.
        SetSelectedShape(select is not null && _shapes.Any(m => m.Id == select.Value) ? select : null);
        AfterShapeModelChange();
    }

    /// <summary>The one place a shape step is pushed: undo restores the list before, redo the
    /// list after.</summary>
    private void PushShapeStep(ShapeStep step)
    {
        _overlays.PushCustom(() => RestoreShapes(step.Before, step.Keep),
                             () => RestoreShapes(step.After, step.Keep), ShapeStepKind);
    }
}
