using GALVORIX.Services.Pdf;
using GALVORIX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SkiaSharp;
using Galvorix.Core.Documents;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using NuGet.Versioning;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
    /// <summary>
    /// Records one arrow-key move: the first press in a burst pushes a single undo
    /// step, later presses of the same mark update that step's after state instead
    /// of piling up more steps.
    /// </summary>
    private void RecordNudge(object mark, Action before, Action after)
    {
        // A new undo step is pushed when the burst tracker reports a new burst, when the undo
        // depth has moved since the last step (by another edit or an undo), or when there is no
        // current step yet. Otherwise the existing step is widened by replacing only its after
        // action, so the before state stays the one from the first press.
        if (_nudgeBurst.Record(mark, _overlays.UndoDepth, NudgeClock.Invoke()) || _nudgeStep == null)
        {
            var step = new NudgeStep(before, after);
            _nudgeStep = step;
            // The lambdas read the step's properties at undo time rather than capturing the
            // actions, so a later change to After takes effect.
            _overlays.PushCustom(() => step.Before(), () => step.After(), NudgeStepKind);
            // The depth is recorded after the push, letting the tracker notice any step pushed by
            // something else.
            _nudgeBurst.Registered(_overlays.UndoDepth);
        }
        else
        {
            _nudgeStep.After = after;
        }
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();
    }

    /// <summary>Arrow keys nudge the selected mark by one point, or ten with Shift,
    /// moving its cover along with it.</summary>
    private bool NudgeOverlay(PdfOverlay o, NudgeArrow arrow, bool coarse)
    {
        // Highlights are tied to text positions and are not nudged. Returning false lets the key
        // fall through to other handlers.
        if (o.Kind == OverlayKind.Highlight || !IsSelectableKind(o.Kind))
            return false;
        // While busy the key is still consumed, but nothing moves.
        if (_isBusy)
            return true;

        var (pageW, pageH) = PageSizePoints(o.PageIndex);
        if (pageW <= 0 || pageH <= 0)
            return false;
        double step = coarse ? 10 : 1;
        // Overlay coordinates are page fractions, so points are divided by the page size. For
        // example, one point on a 612-point-wide page is 1/612 ≈ 0.00163.
        double dx = arrow == NudgeArrow.Left ? -step / pageW : arrow == NudgeArrow.Right ? step / pageW : 0;
        double dy = arrow == NudgeArrow.Up ? -step / pageH : arrow == NudgeArrow.Down ? step / pageH : 0;
        // The mark is kept inside the page. If it is wider than the page, the upper bound falls to
        // 0 and the clamp pins it at the left edge.
        double nx = Math.Clamp(o.X + dx, 0, Math.Max(0, 1 - o.Width));
        double ny = Math.Clamp(o.Y + dy, 0, Math.Max(0, 1 - o.Height));
        // The cover moves by the distance actually applied after clamping, not by the requested
        // step, so it stays aligned with its mark.
        double placedX = nx - o.X;
        double placedY = ny - o.Y;
        // At a page edge the clamp can leave the mark where it was; the key is consumed but no
        // undo step is recorded.
        if (Math.Abs(placedX) < 1e-12 && Math.Abs(placedY) < 1e-12)
            return true;

        var cover = CoverOf(o);
        var before = OverlayDocument.Capture(o);
        var coverBefore = cover == null ? default : OverlayDocument.Capture(cover);
        o.X = nx;
        o.Y = ny;
        if (cover != null)
        {
            cover.X += placedX;
            cover.Y += placedY;
        }
        var after = OverlayDocument.Capture(o);
        var coverAfter = cover == null ? default : OverlayDocument.Capture(cover);

        RecordNudge(o.Id,
            before: () =>
            {
                OverlayDocument.Restore(o, before);
                if (cover != null)
                    OverlayDocument.Restore(cover, coverBefore);
                // Undo and redo reselect the mark so arrow keys keep acting on it, provided it
                // still exists.
                KeepOverlaySelected(o);
            },
            after: () =>
            {
                OverlayDocument.Restore(o, after);
                if (cover != null)
                    OverlayDocument.Restore(cover, coverAfter);
                KeepOverlaySelected(o);
            });
        return true;
    }

    private void KeepOverlaySelected(PdfOverlay o)
    {
        if (_overlays.All.Contains(o) && !ReferenceEquals(_selectedOverlay, o))
            SelectOverlay(o);
    }

    /// <summary>
    /// Move the selected placed-text run with an arrow key: the same
    /// <see cref="Galvorix.Core.Marks.MarkNudge"/> step as any other mark, kept
    /// inside the page box.
    /// </summary>
    private bool NudgePlacedText(PlacedTextGroup group, NudgeArrow arrow, bool coarse)
    {
        if (!CanEditPlacedTextOn(group.PageIndex))
            return false;
        var box = PlacedTextPageBox(group.PageIndex).Item1;
        var rect = MoveBounds(group);
        if (rect.IsNull)
            return false;
        var target = MarkNudge.Moved(rect, NudgeDelta(group.PageIndex, arrow, coarse), box);
        double dx = target.X - rect.X;
        double dy = target.Y - rect.Y;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            return true;

        var before = _placedTexts.ToList();
        // FinishMove may return a group with a different id, so the redo state selects by the new
        // id and the undo state by the old one.
        var moved = FinishMove(group, group.Translated(dx, dy));
        var list = _placedTexts.ToList();
        list[list.IndexOf(group)] = moved;
        SetPlacedTextModel(list, moved);
        AfterPlacedTextModelChange();
        var after = list.ToList();
        var beforeId = group.Id;
        var afterId = moved.Id;
        RecordNudge(afterId,
            before: () => RestorePlacedTextsSelecting(before, beforeId),
            after: () => RestorePlacedTextsSelecting(after, afterId));
        return true;
    }

    private void RestorePlacedTextsSelecting(List<PlacedTextGroup> list, string id)
    {
        // Any open text editor is closed first so it cannot write stale contents over the restored
        // list.
        if (_editor != null)
            Editor = null;
        SetPlacedTextModel(list, list.FirstOrDefault(g => g.Id == id));
        AfterPlacedTextModelChange();
    }

    /// <summary>(Same step, taken from the shape's own bounds.)</summary>
    private bool NudgeShape(ShapeModel shape, NudgeArrow arrow, bool coarse)
    {
        // A refused shape nudge still consumes the key, unlike the field and placed-text cases.
        if (!CanEditShapes || _isBusy)
            return true;

        var box = ShapePageBox(shape.PageIndex).Item1;
        var rect = shape.Bounds;
        var target = MarkNudge.Moved(rect, NudgeDelta(shape.PageIndex, arrow, coarse), box);
        double dx = target.X - rect.X;
        double dy = target.Y - rect.Y;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            return true;

        int index = _shapes.FindIndex(s => s.Id == shape.Id);
        if (index < 0)
            return false;

        var before = _shapes.ToList();
        var list = _shapes.ToList();
        // The source link is cleared so the moved shape is written from its model rather than
        // reused from the original stream.
        list[index] = shape.Translated(dx, dy) with { Source = null };
        CloseShapeStream();
        SetShapeModel(list);
        AfterShapeModelChange();
        var after = list.ToList();
        var id = shape.Id;
        RecordNudge(id,
            before: () => RestoreShapes(before, id),
            after: () => RestoreShapes(after, id));
        return true;
    }

    /// <summary>
    /// Nudge a detected form field's rect by an arrow: the same
    /// <see cref="DetectedFieldEdits"/> change a drag records.
    /// </summary>
    private bool NudgeField(Galvorix.Core.Forms.DetectedField field, NudgeArrow arrow, bool coarse)
    {
        if (!CanDetectFields || !IsFieldEditablePage(field.PageIndex))
            return false;
        var dest = MarkNudge.Moved(field.Rect, NudgeDelta(field.PageIndex, arrow, coarse),
            FieldPageBox(field.PageIndex));
        var moved = DetectedFieldEdits.DragResult(field, dest);
        // A null result means the drag rule produced no change; the key is consumed without
        // recording a step.
        if (moved == null)
            return true;
        ApplyFieldModel(DetectedFieldEdits.Replace(_detectedFields, moved));
        var keep = !IsReviewingFields;
        var id = field.Id;
        RecordNudge(id,
            before: () => RestoreFieldAfterDrag(moved, field, KeepFieldWindow(moved, field, keep)),
            after: () => RestoreFieldAfterDrag(field, moved, KeepFieldWindow(field, moved, keep)));
        return true;
    }

    public RelayCommand NewDocumentCommand =>
        _newDocumentCommand ??= new RelayCommand(NewDocumentAsync, () => !_isBusy);

    /// <summary>
    /// A blank, single-page document, opened in the window that asks for it or in another one.
    /// </summary>
    private async Task NewDocumentAsync()
    {
        CommitLiveEdit();
        // When another window takes the new document, this window's state is left untouched.
        if (await OpenedElsewhereAsync(null, v => v.NewDocumentHereAsync()).ConfigureAwait(true))
            return;
        await NewDocumentHereAsync().ConfigureAwait(true);
    }

    private async Task NewDocumentHereAsync()
    {
        byte[] bytes;
        try
        {
            bytes = Galvorix.Core.Pages.BlankPages.NewDocumentBytes();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "new_document_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Could not create a new document.";
            Beep();
            return;
        }

        IsBusy = true;
        StatusText = "Opening…";
        BeginOpening();
        try
        {
            // A blank document carries no restrictions, so permissions are reset before loading in
            // case the previous document was restricted.
            Permissions = PdfPermissions.All;
            await LoadDocumentAsync(bytes, null, "Untitled", NewDocumentSource, false, false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "new_document_open_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            ReportOpenFailure("Damaged");
            return;
        }
        finally
        {
            // Opening is ended and busy cleared even if loading failed.
            EndOpening();
            IsBusy = false;
        }

        // The load can finish without a document, for example when it is cancelled; no success
        // message or analytics event is sent then.
        if (!HasDocument)
            return;
        StatusText = "New document — 1 page.";
        _analytics?.Track("document_created", Props(("source", NewDocumentSource)));
    }

    /// <summary>
    /// A file arrived from the window's file-drop gesture: open it the way a menu
    /// pick of the same file would, handing it to another window first when that
    /// window should open it.
    /// </summary>
    public async Task OpenDroppedPdfAsync(string path)
    {
        // Drops that arrive while busy are ignored rather than queued.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path) || _isBusy)
            return;
        // An edit in progress is committed before the document changes under it.
        CommitLiveEdit();
        if (await OpenedElsewhereAsync(path, v => v.OpenPathAsync(path, "file_drop")).ConfigureAwait(true))
            return;
        await OpenPathAsync(path, "file_drop").ConfigureAwait(true);
    }

    /// <summary>True for a new document that hasn't been saved yet.</summary>
    public bool IsUnsavedNewDocument => HasDocument && _currentPath == null && _openSource == NewDocumentSource;

    public RelayCommand InsertBlankPageCommand =>
        _insertBlankPageCommand ?? (_insertBlankPageCommand =
            new RelayCommand(() => InsertBlankPageAsync("menu"), () => CanInsertPages));

    public bool CanInsertPages =>
        HasDocument && !_isBusy && _permissions.CanModify && _permissions.CanOrganizePages && !IsOcrRunning;

    /// <summary>Why blank pages can't be added, or null when they can.</summary>
    public string InsertBlankPageUnavailableReason
    {
        get
        {
            if (!HasDocument)
                return "Open a document first.";
            if (IsOcrRunning)
                return "Wait for text recognition to finish.";
            if (!_permissions.CanModify || !_permissions.CanOrganizePages)
                return "This document doesn't allow changing its pages.";
            return null;
        }
    }

    /// <summary>Run page work one step at a time, with <see cref="IsBusy"/> held for each.</summary>
    private void QueuePageStep(Func<Task> step)
    {
        // Each step chains onto the previous one, so page edits never overlap even when queued
        // faster than they run.
        var previous = _pendingPageStep ?? Task.CompletedTask;
        _pendingPageStep = RunPageStepAsync(previous, step);
    }

    private async Task RunPageStepAsync(Task previous, Func<Task> step)
    {
        // An earlier step's failure is ignored here; it was already logged by its own run, and it
        // must not block later steps.
        try { await previous.ConfigureAwait(true); } catch { }
        IsBusy = true;
        try { if (PageStepStartingForTests is { } hook) await hook().ConfigureAwait(true); await step().ConfigureAwait(true); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("pages",
                "page_step_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't change the pages. Please try again.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Lets tests start a page step and observe it mid-flight.</summary>
    internal Func<Task> PageStepStartingForTests { get; set; }

    /// <summary>
    /// Wait for the last queued page step to finish. Safe to call more than once.
    /// </summary>
    private async Task AwaitPendingPageStepAsync()
    {
        var pending = _pendingPageStep;
        // The field is cleared before awaiting, so a second caller finds null and returns at once
        // instead of awaiting the same task again.
        _pendingPageStep = null;
        if (pending != null)
            await pending.ConfigureAwait(true);
    }

    /// <summary>
    /// Undo an inserted blank page, found by its identity. A page that has gained
    /// content stays; otherwise its position is kept in <paramref name="where"/> for redo.
    /// </summary>
    private async Task UndoBlankPageAsync(object token, int[] where)
    {
        if (IsOcrRunning)
        {
            Beep();
            return;
        }
        byte[] bytes = _renderer.CurrentBytes;
        int index = _pageIds.IndexOf(token);
        SessionTrail.Mark("pages",
            $"blank_page_undo start index={index} pages={PageCount} ids={_pageIds.Count}");
        // The last remaining page is never removed, and a token no longer found (index -1) does
        // nothing.
        if (bytes == null || index < 0 || index >= PageCount || PageCount <= 1)
            return;
        // This check runs before asking the page service, so pages carrying editor-only marks that
        // are not yet in the bytes also stay. The service then checks the page content itself.
        if (HasMarksOnPage(index))
        {
            StatusText = "That page has changes on it, so it stays.";
            Beep();
            return;
        }
        var (outcome, after) = await _pages.RemoveBlankPageAsync(bytes, index).ConfigureAwait(true);
        if (outcome == PdfPageService.BlankRemoval.NotBlank)
        {
            StatusText = "That page has changes on it, so it stays.";
            Beep();
            return;
        }
        if (outcome != PdfPageService.BlankRemoval.Removed || after == null)
            return;

        where[0] = index;
        await _renderer.LoadAsync(after).ConfigureAwait(true);
        SessionTrail.Mark("pages", $"blank_page_undo loaded pages={PageCount}");
        // The identity is removed only after the renderer has the shorter document, keeping the
        // identity list in step with the page count. Marks and boxes from the next page on move
        // back by one; marks on the removed page itself were ruled out above.
        _pageIds.RemoveAt(index);
        ShiftPendingMarks(index + 1, -1);
        ShiftPageBoxes(index + 1, -1);
        // Show the page before the removed one. For example, removing page 0 of 3 clamps to 0, and
        // removing page 2 of 3 shows page 1.
        NotAnEdit(() => AfterPageStructureChanged(Math.Clamp(index - 1, 0, PageCount - 1)));
        MarkPageStepApplied("blank_page_undo");
        StatusText = "Blank page removed.";
    }

    /// <summary>
    /// Redo puts the blank page back where undo last took it from, with the size
    /// it was inserted at.
    /// </summary>
    private async Task RedoBlankPageAsync(object token, int[] where, Galvorix.Core.Pages.BlankPageSpec spec)
    {
        if (IsOcrRunning)
        {
            Beep();
            return;
        }
        byte[] bytes = _renderer.CurrentBytes;
        if (bytes == null)
            return;
        // If the token is still present, the page was never taken out, so redoing would insert a
        // duplicate.
        if (_pageIds.Contains(token))
            return;

        // The clamp covers a document that has shrunk since undo ran. A position equal to
        // PageCount appends the page at the end.
        int position = Math.Clamp(where[0], 0, PageCount);
        SessionTrail.Mark("pages",
            $"blank_page_redo start position={position} pages={PageCount} ids={_pageIds.Count}");
        byte[] inserted = await _pages.InsertBlankAtAsync(bytes, position, spec).ConfigureAwait(true);
        if (inserted == null)
            return;

        await ApplyPageInsertAsync(inserted, position, token, spec, replay: true).ConfigureAwait(true);
        StatusText = $"Blank page inserted as page {position + 1}.";
    }

    /// <summary>
    /// Put an already-built page into the open document at <paramref name="position"/>,
    /// under the identity <paramref name="token"/>. Replays rebuild without being
    /// counted as an edit.
    /// </summary>
    private async Task ApplyPageInsertAsync(byte[] bytes, int position, object token,
        Galvorix.Core.Pages.BlankPageSpec spec, bool replay = false)
    {
        EnsurePageIds();
        await _renderer.LoadAsync(bytes);
        SessionTrail.Mark("pages", $"insert_blank loaded position={position} pages={PageCount}");
        // The clamp guards an identity list shorter than the position. EnsurePageIds has just
        // matched the list to the page count of the document before insertion.
        _pageIds.Insert(Math.Clamp(position, 0, _pageIds.Count), token);
        ShiftPendingMarks(position, 1);
        ShiftPageBoxes(position, 1);
        // The new page's box is set after the shift, so it is not moved along with the boxes that
        // follow it.
        _ptPageBoxes[position] = (new RectD(0, 0, spec.Width, spec.Height), spec.Rotate);
        if (replay)
            NotAnEdit(() => AfterPageStructureChanged(position));
        else
            AfterPageStructureChanged(position);
        MarkPageStepApplied("insert_blank");
    }

    /// <summary>
    /// One trail line for every page step, naming the step, the page count and the
    /// identity count it left behind.
    /// </summary>
    private void MarkPageStepApplied(string step)
    {
        SessionTrail.Mark("pages",
            $"{step} applied page={_pageIndex} pages={PageCount} ids={_pageIds.Count} epoch={_documentEpoch}");
        if (_pageIds.Count != PageCount)
            DiagnosticLogBuffer.Shared.Warn("pages",
                $"{step} page_ids_out_of_step ids={_pageIds.Count} pages={PageCount}");
    }

    /// <summary>The page-shaped part of every page step: refresh the views that walk pages.</summary>
    private void AfterPageStructureChanged(int showPage)
    {
        _pagesDirty = true;
        _search.Open(_renderer.CurrentBytes);
        OpenWordLayer(_renderer.CurrentBytes);
        _highlightText = null;
        _highlightTextPage = -1;
        _highlightTextPending = -1;
        DetectFormFields();
        OnDirtyChanged();
        OnPropertyChanged(nameof(HasDocument));
        // Clamped so that an empty document gives page 0 instead of -1.
        PageIndex = Math.Clamp(showPage, 0, Math.Max(0, PageCount - 1));
        OnPropertyChanged(nameof(PageLabel));
        // The epoch is bumped after the page index changes, so anything keyed on the epoch sees
        // the new page layout.
        BumpDocumentEpoch();
        RaiseCommandStates();
        RaiseRepaint();
        PlacedTextChanged?.Invoke();
        if (_isFindOpen)
            ScheduleSearch(true, true);
    }

    /// <summary>True when <paramref name="page"/> carries marks, placed text, shapes or signature fields.</summary>
    private bool HasMarksOnPage(int page) =>
        _overlays.All.Any(o => o.PageIndex == page)
        || _placedTexts.Any(g => g.PageIndex == page)
        || _shapes.Any(s => s.PageIndex == page)
        || _placedFields.Any(f => f.Page == page + 1);

    /// <summary>
    /// Move everything on pages from <paramref name="firstPage"/> on by
    /// <paramref name="delta"/> once a page is put in or taken out.
    /// </summary>
    private void ShiftPendingMarks(int firstPage, int delta)
    {
        foreach (var o in _overlays.All)
            if (o.PageIndex >= firstPage)
                o.PageIndex += delta;

        // Each group is mapped once, so a group held by both lists stays shared.
        var moved = new Dictionary<PlacedTextGroup, PlacedTextGroup>(ReferenceEqualityComparer.Instance);
        // A group held by both the live list and the baseline list maps to one translated copy, so
        // reference comparisons between the two lists still hold after the shift.
        PlacedTextGroup Map(PlacedTextGroup g)
            => g.PageIndex >= firstPage ? (moved.TryGetValue(g, out var m) ? m : moved[g] = g.Translated(0, 0) with { PageIndex = g.PageIndex + delta }) : g;
        var previous = _selectedPlacedText;
        var texts = _placedTexts.Select(Map).ToList();
        var baselines = _placedTextBaseline.Select(Map).ToList();
        _placedTexts.Clear();
        _placedTexts.AddRange(texts);
        _placedTextBaseline = baselines;
        // The selection is re-pointed at the translated copy when there is one, because the old
        // group object is no longer in the list.
        if (previous != null)
            SelectedPlacedText = moved.TryGetValue(previous, out var m) ? m : previous;

        // Placed fields count pages from one while everything else counts from zero, hence
        // firstPage + 1 here and page + 1 in HasMarksOnPage.
        for (int i = 0; i < _placedFields.Count; i++)
            if (_placedFields[i].Page >= firstPage + 1)
                _placedFields[i] = _placedFields[i] with { Page = _placedFields[i].Page + delta };

        ShiftShapes(firstPage, delta);
    }

    /// <summary>
    /// The page boxes are filed by page index, so after a page is put in or taken
    /// out the ones behind it move to their new indexes.
    /// </summary>
    private void ShiftPageBoxes(int firstPage, int delta)
    {
        var shifted = _ptPageBoxes.ToList();
        _ptPageBoxes.Clear();
        foreach (var (page, box) in shifted)
        {
            // Boxes before firstPage keep their index, except the boxes of pages taken out, which
            // are dropped. A box shifted below zero is dropped rather than filed under a negative page.
            if (delta < 0 && page < firstPage && page >= firstPage + delta)
                continue;
            int to = page >= firstPage ? page + delta : page;
            if (to >= 0)
                _ptPageBoxes[to] = box;
        }
    }

    /// <summary>
    /// Give every loaded page an identity when the list doesn't match the page count.
    /// </summary>
    private void EnsurePageIds()
    {
        if (_pageIds.Count == PageCount)
            return;
        // A count mismatch rebuilds every identity, and any outstanding undo tokens then no longer
        // match any page.
        _pageIds.Clear();
        for (int i = 0; i < PageCount; i++)
            _pageIds.Add(new object());
    }

    /// <summary>Drop every page identity and stop the background text read.</summary>
    private void ResetPageIds()
    {
        _pageIds.Clear();
        CancelBackgroundTextRead("pages_replaced");
    }

    internal Task NewDocumentForTestsAsync() => NewDocumentAsync();
    internal Task CloseDocumentForTestsAsync() => CloseDocumentAsync();
    internal Task InsertBlankPageForTestsAsync() => InsertBlankPageAsync("menu");
    internal void SetActivePageForTests(int index) => SetActivePage(index);

    // ----- Pages sidebar -----

    private PagesSidebarPreference SidebarPreference =>
        _sidebarPreference ??= new PagesSidebarPreference(PlacedTextPreferences);

    /// <summary>Whether the pages sidebar should be visible. Remembered across launches.</summary>
    public bool PagesSidebarWanted
    {
        get => SidebarPreference.IsVisible;
        set
        {
            // Returns early when the value is unchanged, so the preference is not written and no
            // change notification is raised.
            if (value == PagesSidebarWanted)
                return;
            SidebarPreference.SetVisible(value);
            OnPropertyChanged();
        }
    }

    /// <summary>Show or hide the pages sidebar; returns the new visibility.</summary>
    public bool TogglePagesSidebar()
    {
        PagesSidebarWanted = !PagesSidebarWanted;
        TrackPagesSidebarToggled(PagesSidebarWanted);
        return PagesSidebarWanted;
    }

    /// <summary>
    /// Analytics for the pages sidebar being toggled: only the new visibility,
    /// nothing from the document.
    /// </summary>
    public void TrackPagesSidebarToggled(bool visible)
        => _analytics?.Track("pages_sidebar_toggled", Props(("visible", visible)));

    /// <summary>What page management needs to know before anything can be clicked.</summary>
    public Galvorix.Core.Pages.PageActionContext PageActionContext =>
        new(HasDocument ? PageCount : 0, _pageIndex, HasDocument && _permissions.CanOrganizePages, CanInsertPages, IsOcrRunning);

    /// <summary>Make a page the one on screen.</summary>
    public void GoToPage(int index)
    {
        if (!HasDocument || PageCount == 0)
            return;
        PageIndex = Math.Clamp(index, 0, PageCount - 1);
    }

    /// <summary>
    /// Run one page-management action from any surface. <c>PageActions.IsAvailable</c>
    /// decides whether it runs.
    /// </summary>
    public async Task RunPageActionAsync(Galvorix.Core.Pages.PageAction action, string source = "menu")
    {
        // Availability is checked again here, so a stale button or menu item cannot run an action
        // the current state forbids.
        if (!Galvorix.Core.Pages.PageActions.IsAvailable(action, PageActionContext))
            return;
        switch (action)
        {
            case Galvorix.Core.Pages.PageAction.Organize:
                await OrganizePagesAsync();
                break;
            case Galvorix.Core.Pages.PageAction.Merge:
                await MergePdfsAsync();
                break;
            case Galvorix.Core.Pages.PageAction.MoveUp:
            case Galvorix.Core.Pages.PageAction.MoveDown:
                await MoveCurrentPageAsync(action == Galvorix.Core.Pages.PageAction.MoveUp);
                break;
            case Galvorix.Core.Pages.PageAction.Delete:
                await DeleteCurrentPageAsync();
                break;
            case Galvorix.Core.Pages.PageAction.Split:
                await SplitAtCurrentPageAsync();
                break;
            case Galvorix.Core.Pages.PageAction.InsertBlank:
                await InsertBlankPageAsync(source);
                break;
        }
    }
}
