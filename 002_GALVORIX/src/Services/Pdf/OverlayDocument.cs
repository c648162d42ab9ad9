using System;
using System.Collections.Generic;
using System.Linq;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// The per-tab overlay composition: the ordered overlay list (z-order) plus
/// its own undo/redo log. <see cref="ForPage"/> is z-ordered.
/// </summary>
public sealed class OverlayDocument
{
    public const string PlacedTextKind = "placed-text";

    /// <summary>
    /// Snapshot of every overlay field that undo restores; Id and PageIndex are not included, so a
    /// step never moves an overlay between pages.
    /// </summary>
    public readonly record struct OverlayState(
        double X, double Y, double Width, double Height,
        byte[]? ImagePng, string? NoteText, double NoteFontFraction, string? NoteDisplayText,
        uint NoteArgb, uint NoteBackgroundArgb, bool IsText,
        Galvorix.Core.Geometry.RectD PictureCrop = default, Galvorix.Core.Pictures.PictureBorder? PictureBorder = null,
        bool NoteUserSized = false,
        uint HighlightColor = 0,
        uint InkArgb = 0);

    public static OverlayState Capture(PdfOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        return new OverlayState(
            overlay.X, overlay.Y, overlay.Width, overlay.Height,
            overlay.ImagePng, overlay.NoteText, overlay.NoteFontFraction, overlay.NoteDisplayText,
            overlay.NoteArgb, overlay.NoteBackgroundArgb, overlay.IsText,
            overlay.PictureCrop, overlay.PictureBorder,
            overlay.NoteUserSized,
            overlay.HighlightColor,
            overlay.InkArgb);
    }

    public static void Restore(PdfOverlay overlay, OverlayState state)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        overlay.X = state.X;
        overlay.Y = state.Y;
        overlay.Width = state.Width;
        overlay.Height = state.Height;
        overlay.ImagePng = state.ImagePng;
        overlay.NoteText = state.NoteText;
        overlay.NoteFontFraction = state.NoteFontFraction;
        overlay.NoteDisplayText = state.NoteDisplayText;
        overlay.NoteArgb = state.NoteArgb;
        overlay.NoteBackgroundArgb = state.NoteBackgroundArgb;
        overlay.IsText = state.IsText;
        // A zero-width or zero-height crop, which includes the default of a state captured without
        // one, is restored as ImageCrop.Unit rather than as an empty rectangle.
        overlay.PictureCrop = state.PictureCrop.Width > 0 && state.PictureCrop.Height > 0
            ? state.PictureCrop
            : Galvorix.Core.Pictures.ImageCrop.Unit;
        overlay.PictureBorder = state.PictureBorder;
        overlay.NoteUserSized = state.NoteUserSized;
        // Zero means "no colour recorded", so the overlay keeps its current highlight colour
        // instead of being set to 0; the ink colour below follows the same rule.
        if (state.HighlightColor != 0u)
            overlay.HighlightColor = state.HighlightColor;
        if (state.InkArgb != 0u)
            overlay.InkArgb = state.InkArgb;
    }

    private readonly List<PdfOverlay> _overlays = [];
    private readonly List<UndoEntry> _undo = [];
    private readonly List<RedoEntry> _redo = [];

    public IReadOnlyList<PdfOverlay> All => _overlays;

    public bool HasOverlays => _overlays.Count > 0;

    public bool CanUndo => _undo.Count > 0;

    public int UndoDepth => _undo.Count;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Fires right after an undo step is pushed, with the step index. Undo and
    /// redo themselves move steps between the logs without notifying.
    /// </summary>
    public event Action<int>? StepPushed;

    /// <summary>
    /// Add an overlay and record it as an undoable step.
    /// </summary>
    public void Add(PdfOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        Stack(overlay);
        _overlays.Add(overlay);
        // Registered in _known so the overlay stays reachable by id while only the undo or redo
        // logs hold it.
        _known[overlay.Id] = overlay;
        _undo.Add(new AddEntry([overlay.Id]));
        // Any new step invalidates the redo branch; every push method below follows the same rule.
        _redo.Clear();
        // The index passed equals UndoDepth - 1 once the step is pushed.
        StepPushed?.Invoke(_undo.Count - 1);
    }

    /// <summary>
    /// Insert overlays loaded from a file as history-neutral composition:
    /// no undo step, but registered in <see cref="Known"/>.
    /// </summary>
    public void AddFromFile(IEnumerable<PdfOverlay> overlays)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        // Loaded overlays are not wrapped in an undo step, so the redo log is left as it is.
        foreach (var overlay in overlays)
        {
            ArgumentNullException.ThrowIfNull(overlay);
            Stack(overlay);
            _overlays.Add(overlay);
            _known[overlay.Id] = overlay;
        }
    }

    /// <summary>
    /// Every overlay this session registered, keyed by its id.
    /// </summary>
    public IReadOnlyCollection<PdfOverlay> Known => _known.Values;

    /// <summary>
    /// Insert several overlays (a paste) as ONE undo step, all on top.
    /// </summary>
    public void AddGroup(IReadOnlyList<PdfOverlay> overlays)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        // An empty paste pushes no step and fires no StepPushed.
        if (overlays.Count == 0) return;
        var ids = new Guid[overlays.Count];
        for (var i = 0; i < overlays.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(overlays[i]);
            Stack(overlays[i]);
            _overlays.Add(overlays[i]);
            _known[overlays[i].Id] = overlays[i];
            ids[i] = overlays[i].Id;
        }
        _undo.Add(new AddEntry(ids));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
    }

    /// <summary>
    /// Record an in-place mutation whose "before" state was captured when the
    /// gesture began — e.g. a finished move or resize drag.
    /// </summary>
    public void PushMutation(Guid id, OverlayState before)
    {
        // before must be captured before the gesture changes the overlay, otherwise undo restores
        // the already-changed state.
        _undo.Add(new MutateEntry(id, before));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
    }

    /// <summary>
    /// Record an arbitrary undoable step whose revert lives outside overlay
    /// snapshots. Used for document-level changes, such as a page edit, that
    /// want to share the same mixed overlay/page undo timeline.
    /// </summary>
    public void PushCustom(Action undo, Action redo, string kind)
    {
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);
        _undo.Add(new CustomEntry(undo, redo, kind));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
    }

    /// <summary>
    /// Add an overlay together with side-state the host needs to undo and
    /// redo along with it, recorded as one undo step.
    /// </summary>
    public void AddLinked(PdfOverlay overlay, Action undo, Action redo)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);
        Stack(overlay);
        _overlays.Add(overlay);
        _known[overlay.Id] = overlay;
        _undo.Add(new LinkedAddEntry([overlay.Id], undo, redo));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
    }

    public void ClearHistory()
    {
        // Overlays and _known are left as they are; only the steps are discarded.
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>
    /// Remove an overlay by id without recording an undo step.
    /// </summary>
    public bool Remove(Guid id)
    {
        // This removes the overlay only from the live list. It stays in _known and in any log
        // entry that refers to it.
        var index = _overlays.FindIndex(o => o.Id == id);
        if (index < 0) return false;
        _overlays.RemoveAt(index);
        return true;
    }

    public bool RemoveWithUndo(Guid id)
    {
        var index = _overlays.FindIndex(o => o.Id == id);
        if (index < 0) return false;
        var overlay = _overlays[index];
        _overlays.RemoveAt(index);
        _undo.Add(new DeleteEntry([(index, overlay)]));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
        return true;
    }

    public bool RemoveGroupWithUndo(IReadOnlyList<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Indexes are taken before anything is removed and come out ascending, so reinserting them
        // in this order on undo puts each overlay back at its old z-position.
        var items = _overlays
            .Select((o, i) => (o, i))
            .Where(t => ids.Contains(t.o.Id))
            .Select(t => (t.i, t.o))
            .ToList();
        if (items.Count == 0) return false;
        // Removed by reference, so an overlay appearing twice under different indexes would not
        // match this loop's single removal per item.
        foreach (var (_, overlay) in items) _overlays.Remove(overlay);
        _undo.Add(new DeleteEntry(items));
        _redo.Clear();
        StepPushed?.Invoke(_undo.Count - 1);
        return true;
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        var entry = _undo[^1];
        // The entry leaves the undo log before it is handled, so each branch only has to push its
        // counterpart onto redo.
        _undo.RemoveAt(_undo.Count - 1);
        switch (entry)
        {
            case AddEntry add:
                var removed = new List<PdfOverlay>(add.Ids.Count);
                foreach (var id in add.Ids)
                {
                    var o = _overlays.Find(o => o.Id == id);
                    if (o is null) continue;
                    removed.Add(o);
                    Remove(id);
                }
                // Only overlays still present are moved to redo, so redoing re-adds just those,
                // keeping the same instances and Z values.
                _redo.Add(new ReAddEntry(removed));
                return true;
            case MutateEntry mut:
                var target = _overlays.Find(o => o.Id == mut.Id);
                // If the overlay is no longer live, the step is consumed with nothing pushed to
                // redo, and the method still reports success.
                if (target is null) return true;
                // The current state is captured before Restore so that redo can return to it. Redo
                // swaps the two the same way.
                _redo.Add(new ReMutateEntry(mut.Id, Capture(target)));
                Restore(target, mut.Before);
                return true;
            case CustomEntry custom:
                // The delegate runs before the redo entry is pushed; the entry has already left
                // the undo log at this point.
                custom.Undo();
                _redo.Add(new ReCustomEntry(custom.Undo, custom.Redo, custom.Kind));
                return true;
            case LinkedAddEntry linked:
                // The composition goes first, then the companion state; redo
                // mirrors this.
                var linkedRemoved = new List<PdfOverlay>(linked.Ids.Count);
                foreach (var id in linked.Ids)
                {
                    var o = _overlays.Find(o => o.Id == id);
                    if (o is null) continue;
                    linkedRemoved.Add(o);
                    Remove(id);
                }
                // The overlays are removed first and the host's extra undo runs after, so the
                // extra step sees the composition without them.
                linked.UndoExtra();
                _redo.Add(new ReLinkedAddEntry(linkedRemoved, linked.UndoExtra, linked.RedoExtra));
                return true;
            case DeleteEntry del:
                var ids = new Guid[del.Items.Count];
                for (var i = 0; i < del.Items.Count; i++)
                {
                    var (index, overlay) = del.Items[i];
                    // Items are reinserted in the order they were recorded, each at its saved
                    // index. The clamp keeps Insert in range if the list is now shorter than when
                    // the index was taken, for example saved index 7 with only 4 overlays live
                    // inserts at 4.
                    _overlays.Insert(Math.Clamp(index, 0, _overlays.Count), overlay);
                    ids[i] = overlay.Id;
                }
                _redo.Add(new ReDeleteEntry(ids));
                return true;
        }
        // Reached only for an entry type with no case above; that entry has already been dropped
        // from the log.
        return false;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        var entry = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        switch (entry)
        {
            case ReAddEntry readd:
                var ids = new Guid[readd.Overlays.Count];
                for (var i = 0; i < readd.Overlays.Count; i++)
                {
                    var overlay = readd.Overlays[i];
                    // Re-added overlays go back on top of the list and keep their existing Z;
                    // Stack is not called again.
                    _overlays.Add(overlay);
                    ids[i] = overlay.Id;
                }
                _undo.Add(new AddEntry(ids));
                return true;
            case ReMutateEntry reMut:
                var target = _overlays.Find(o => o.Id == reMut.Id);
                if (target is null) return true;
                _undo.Add(new MutateEntry(reMut.Id, Capture(target)));
                Restore(target, reMut.After);
                return true;
            case ReCustomEntry reCustom:
                reCustom.Redo();
                _undo.Add(new CustomEntry(reCustom.Undo, reCustom.Redo, reCustom.Kind));
                return true;
            case ReLinkedAddEntry relinked:
                var linkedIds = new Guid[relinked.Overlays.Count];
                for (var i = 0; i < relinked.Overlays.Count; i++)
                {
                    var overlay = relinked.Overlays[i];
                    _overlays.Add(overlay);
                    linkedIds[i] = overlay.Id;
                }
                // Mirrors undo: the overlays are back in the list before the host's extra redo
                // runs.
                relinked.RedoExtra();
                _undo.Add(new LinkedAddEntry(linkedIds, relinked.UndoExtra, relinked.RedoExtra));
                return true;
            case ReDeleteEntry redel:
                var items = new List<(int, PdfOverlay)>(redel.Ids.Count);
                foreach (var id in redel.Ids)
                {
                    var index = _overlays.FindIndex(o => o.Id == id);
                    // Ids that are no longer live are skipped, so the new delete step may hold
                    // fewer items than the original one.
                    if (index < 0) continue;
                    items.Add((index, _overlays[index]));
                }
                // Indexes are taken before anything is removed and sorted ascending, matching the
                // order undo reinserts them in.
                items.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                foreach (var (_, overlay) in items) _overlays.Remove(overlay);
                _undo.Add(new DeleteEntry(items));
                return true;
        }
        return false;
    }

    /// <summary>
    /// All overlays for a given page (0-based), in list order, so the
    /// renderer can draw back-to-front.
    /// </summary>
    public IEnumerable<PdfOverlay> ForPage(int pageIndex)
    {
        foreach (var overlay in _overlays)
        {
            // List order is drawing order, so the overlays yielded first are painted underneath.
            if (overlay.PageIndex == pageIndex)
                yield return overlay;
        }
    }

    /// <summary>
    /// Reorder the list ascending by <see cref="PdfOverlay.Z"/>.
    /// </summary>
    public void StackByZ()
    {
        // OrderBy is a stable sort, so overlays with equal Z keep their current relative order.
        var ordered = _overlays.OrderBy(o => o.Z).ToList();
        _overlays.Clear();
        _overlays.AddRange(ordered);
    }

    /// <summary>
    /// Drop all overlays and history without touching the file — closing a tab
    /// destroys its workspace.
    /// </summary>
    public void Clear()
    {
        _overlays.Clear();
        _undo.Clear();
        _redo.Clear();
        _known.Clear();
    }

    /// <summary>
    /// An overlay without a Z gets the next one, so it lands above the
    /// overlays stacked before it.
    /// </summary>
    private void Stack(PdfOverlay overlay)
    {
        // A Z of 0 counts as unset. Overlays that arrive with a nonzero Z, such as ones loaded
        // from a file, keep it.
        if (overlay.Z == 0) overlay.Z = NextZ();
        else if (overlay.Z > _lastZ) _lastZ = overlay.Z;
    }

    /// <summary>Next unique, monotonically increasing z value.</summary>
    public long NextZ() => ++_lastZ;

    private long _lastZ;

    // Every overlay this session registered, keyed by its id, whether it is
    // live or held by the undo/redo logs. Emptied by Clear() on tab close.
    private readonly Dictionary<Guid, PdfOverlay> _known = [];

    private abstract record UndoEntry;
    // Ids, not overlays: the overlay itself lives in _overlays.
    private sealed record AddEntry(IReadOnlyList<Guid> Ids) : UndoEntry;
    private sealed record MutateEntry(Guid Id, OverlayState Before) : UndoEntry;
    // The Int32 is the overlay's list index at deletion, so undo restores its
    // z-position; redo re-deletes by id.
    private sealed record DeleteEntry(IReadOnlyList<(int Index, PdfOverlay Overlay)> Items) : UndoEntry;

    // Delegate pair plus a type tag.
    private sealed record CustomEntry(Action Undo, Action Redo, string Kind) : UndoEntry;

    // A composition add plus companion state whose undo/redo live elsewhere:
    // undo reverts the composition, then runs UndoExtra; redo mirrors exactly.
    private sealed record LinkedAddEntry(IReadOnlyList<Guid> Ids, Action UndoExtra, Action RedoExtra) : UndoEntry;

    private abstract record RedoEntry;
    private sealed record ReAddEntry(IReadOnlyList<PdfOverlay> Overlays) : RedoEntry;
    private sealed record ReMutateEntry(Guid Id, OverlayState After) : RedoEntry;
    private sealed record ReDeleteEntry(IReadOnlyList<Guid> Ids) : RedoEntry;
    // Same delegates, flipped: redo via the Redo delegate and re-arm with the Undo one.
    private sealed record ReCustomEntry(Action Undo, Action Redo, string Kind) : RedoEntry;
    // Undoing the add removed the overlays from the list (held here) and ran
    // the extra undo; redoing re-adds them and runs the extra redo.
    private sealed record ReLinkedAddEntry(IReadOnlyList<PdfOverlay> Overlays, Action UndoExtra, Action RedoExtra) : RedoEntry;
}
