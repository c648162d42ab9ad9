using System;
using System.Collections.Generic;
using Galvorix.Core.Forms;
using Galvorix.Core.Guides;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GObject;
using Gdk;
using Gtk;
using GALVORIX.ViewModels;
using GALVORIX.Services.Pdf;
using GALVORIX.Services;
using BravelyAccountGtk;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
    /// <summary>Opens the context menu for a detected field when the right-click lands on
    /// one. Returns false when the page is not field-editable or no field is hit.</summary>
    private bool DetectedFieldContextMenu(int pageIndex, double px, double py, Widget canvas)
    {
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map) return false;
        var (ux, uy) = map.ToPage(px, py);
        // The field hit test runs in page units, so the pointer is mapped through the page's map
        // before the lookup.
        if (!_vm.CanDetectFields || _vm.FieldStackFor(pageIndex).DetectedFieldAt(ux, uy) is not { } field) return false;

        // A pending inline edit commits first; the right-click also selects the field.
        _vm.CommitLiveEdit();
        _vm.SelectDetectedField(DetectedFieldEdits.Find(_vm.DetectedFields, field.Id));
        var pop = NewMenu(canvas, px, py, pageIndex);
        AddFieldItems(pop, (Box)pop.GetChild()!, field);
        pop.Popup();
        return true;
    }

    /// <summary>
    /// The context-menu entries for a detected field: Sign Here, which opens a submenu of
    /// signatures, and Remove Field.
    /// </summary>
    private void AddFieldItems(Popover pop, Box list, DetectedField field)
    {
        // A disclosure row, not a leaf: clicking it opens the submenu in its own popover.
        var signHere = NoFocus(Button.New());
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var text = new Label { Xalign = 0f, Hexpand = true };
        text.SetText("Sign Here");
        row.Append(text);
        var arrow = new Label();
        arrow.SetText("▸");
        row.Append(arrow);
        signHere.SetChild(row);
        signHere.AddCssClass("flat");
        signHere.SetHalign(Align.Fill);
        signHere.OnClicked += (_, _) => ShowSignHereMenu(signHere, pop, field);
        list.Append(signHere);

        MenuItem(pop, list, "Remove Field",
            () => { if (!_vm.RemoveDetectedField(field.Id)) Bell(); });
    }

    /// <summary>The Sign Here submenu: capture a new signature, then the saved signatures
    /// with their thumbnails. A pick closes both menus and acts on the field if it still
    /// exists.</summary>
    private void ShowSignHereMenu(Widget anchor, Popover parentMenu, DetectedField field)
    {
        // A child of the button itself, opening to the right of the row it comes from.
        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetPosition(PositionType.Right);
        pop.SetHasArrow(false);
        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;

        var library = _vm.Library;
        foreach (var item in SignHereMenu.Items(library.Length))
            switch (item.Kind)
            {
                case SignHereItemKind.DrawSignature:
                    var capture = NoFocus(Button.NewWithLabel(item.Title));
                    capture.AddCssClass("flat");
                    capture.SetHalign(Align.Fill);
                    if (capture.GetChild() as Label is { } captureLabel)
                        captureLabel.Xalign = 0f;
                    capture.OnClicked += (_, _) =>
                    {
                        pop.Popdown();
                        parentMenu.Popdown();
                        // The action is posted so both popovers finish closing first, and the
                        // field is looked up again by id because it may have been removed while
                        // the menu was open.
                        UiDispatcher.Post(() =>
                        {
                            if (DetectedFieldEdits.Find(_vm.DetectedFields, field.Id) is not { } target) return;
                            _vm.SelectDetectedField(target);
                            _vm.CaptureSignatureCommand.Execute(null);
                        });
                    };
                    list.Append(capture);
                    break;
                case SignHereItemKind.Separator:
                    list.Append(Separator.New(Orientation.Horizontal));
                    break;
                case SignHereItemKind.Header:
                    var header = new Label { Halign = Align.Start, Sensitive = false };
                    header.SetText(item.Title);
                    header.AddCssClass("muted");
                    header.MarginStart = 8;
                    list.Append(header);
                    break;
                // A saved index at or beyond the library length is skipped, which keeps the menu
                // from indexing past the signatures read at the top.
                case SignHereItemKind.SavedSignature when item.SavedIndex is { } saved
                    && saved < library.Length:
                    var sig = library[saved];
                    var thumb = new Image { Halign = Align.Center, Hexpand = true };
                    thumb.SetPixelSize(56);
                    // A missing or undecodable PNG leaves the thumbnail blank but still offers the
                    // signature.
                    if (DecodeThumbnail(_vm.ReadSignaturePng(sig)) is { } paintable)
                        thumb.SetFromPaintable(paintable);
                    // The signature on a paper well.
                    var well = GtkUi.Box(Orientation.Vertical, 0);
                    well.AddCssClass("sig-paper");
                    well.WidthRequest = 160;
                    well.Append(thumb);
                    var style = NoFocus(Button.New());
                    style.AddCssClass("flat");
                    style.SetChild(well);
                    style.TooltipText = item.Tooltip;
                    style.OnClicked += (_, _) =>
                    {
                        pop.Popdown();
                        parentMenu.Popdown();
                        UiDispatcher.Post(() =>
                        {
                            if (DetectedFieldEdits.Find(_vm.DetectedFields, field.Id) is not { } target) return;
                            if (!_vm.SignIntoField(target, sig, "context_menu")) Bell();
                        });
                    };
                    list.Append(style);
                    break;
            }

        pop.SetChild(list);
        // Unparenting is posted rather than done inside the closed handler, so the popover is
        // detached only after GTK finishes its close; any failure during unparenting is ignored.
        pop.OnClosed += (_, _) => UiDispatcher.Post(() => { try { pop.Unparent(); } catch { } });
        pop.Popup();
    }

    /// <summary>Decode a signature PNG for a menu thumbnail; a missing or unreadable file
    /// yields no thumbnail.</summary>
    private static Gdk.Texture? DecodeThumbnail(byte[]? png)
    {
        // Both null and empty input yield no thumbnail without attempting a decode.
        if (png is not { Length: > 0 }) return null;
        try
        {
            using var bytes = GLib.Bytes.New(png);
            return Gdk.Texture.NewFromBytes(bytes);
        }
        catch { return null; }
    }

    /// <summary>A context menu anchored at the click. The margin box is the popover's child
    /// already: callers fill it after this returns.</summary>
    private Popover NewMenu(Widget canvas, double px, double py, int pageIndex)
    {
        var pop = Popover.New();
        pop.SetParent(canvas);
        pop.SetHasArrow(false);
        pop.SetPointingTo(new Rectangle { X = (int)px, Y = (int)py, Width = 1, Height = 1 });
        pop.SetPosition(PositionType.Bottom);
        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;
        pop.SetChild(list);
        // The open menu pins its page; closing it unpins unless live-text state still
        // wants the page kept.
        _column.PinPage(pageIndex, true);
        pop.OnClosed += (_, _) =>
        {
            // Unpinning must consult WantsPinned, or closing the menu during an edit or drag would
            // release a page that is still in use.
            _column.PinPage(pageIndex, WantsPinned(pageIndex));
            UiDispatcher.Post(() => { try { pop.Unparent(); } catch { } });
        };
        return pop;
    }

    private static void MenuItem(Popover pop, Box list, string label, Action action, bool enabled = true)
    {
        var item = NoFocus(Button.NewWithLabel(label));
        item.AddCssClass("flat");
        item.SetHalign(Align.Fill);
        if (item.GetChild() as Label is { } l) l.Xalign = 0f;
        item.Sensitive = enabled;
        // The action runs after the popdown through the dispatcher, so it never executes while the
        // menu is still open.
        item.OnClicked += (_, _) => { pop.Popdown(); UiDispatcher.Post(action); };
        list.Append(item);
    }


    /// <summary>Gives keyboard focus to the page of the selected field (or the current page)
    /// so GTK scrolls it into view. Skipped while an editor is open, and outside field
    /// review when no field is selected, so it can't steal the viewer's keys.</summary>
    private void FocusPageForFields()
    {
        // Grabbing focus while an editor is open would pull keys away from the editor.
        if (_vm.Editor is not null || (!_vm.IsReviewingFields && _vm.SelectedDetectedField is null))
            return;
        var page = _vm.SelectedDetectedField?.PageIndex ?? _vm.PageIndex;
        try
        {
            var overlay = _column.PageWidget(page);
            if (overlay is not null && !overlay.HasFocus) overlay.GrabFocus();
        }
        catch { }
    }

    /// <summary>Scroll a page to a user-space rect. The rect's distance from the page box's
    /// top edge and its height are passed as fractions of the page height.</summary>
    public void ScrollToField(int pageIndex, Galvorix.Core.Geometry.RectD rect)
    {
        var (box, _) = _vm.PlacedTextPageBox(pageIndex);
        // Written as a negated greater-than so a NaN height returns here as well as zero or a
        // negative one, which keeps the divisions below from running.
        if (!(box.Height > 0)) return;
        // Distance from the page box's top edge down to the rect's top, as a fraction of the page
        // height. With a box from 0 to 800 and a rect top at 600, this gives (800 - 600) / 800 =
        // 0.25.
        var top = (box.MaxY - rect.MaxY) / box.Height;
        var height = rect.Height / box.Height;
        // Both fractions are clamped to 0..1, so a rect that reaches past the page box scrolls to
        // the page edge rather than beyond it.
        _column.ScrollToRect(pageIndex, Math.Clamp(top, 0, 1), Math.Clamp(height, 0, 1));
    }


    /// <summary>The held guide-snap modifiers, applied to new guided moves and re-applied
    /// to a move in progress by <see cref="ReplayGuides"/>.</summary>
    public GuideModifiers DragModifiers { get; set; }

    /// <summary>A guided move's snap lines are alive: a box or text guide move that has not
    /// been released.</summary>
    public bool IsGuidedMoveActive => _drag is { } drag
        && (drag.BoxGuides is { IsReleased: false } || drag.TextGuides is { IsReleased: false });

    /// <summary>The page whose overlay shows guide lines, or -1.</summary>
    public int ActiveGuidesPage => _drag is { BoxGuides: not null } or { TextGuides: not null } ? _drag.Page : -1;

    /// <summary>The guide lines for one page's overlay, with the space they are drawn in,
    /// or null when no guided move is on that page.</summary>
    public (IReadOnlyList<GuideSegment> Segments, GuideSpace Space)? ActiveGuides(int pageIndex)
        => _drag is not { } drag || drag.Page != pageIndex ? null
            : drag.BoxGuides is { } box ? (box.Guides, drag.GuideSpace)
            : drag.TextGuides is { } lanes ? (lanes.Guides, drag.GuideSpace)
            : null;

    /// <summary>Arm a snapping drag for a Words move: the group's move bounds are the moving
    /// box, engaged against the page's guide targets and, on an unturned page, the group's
    /// text shape.</summary>
    private void StartWordsMoveGuides(PtDrag d, PlacedTextGroup group)
    {
        if (MapFor(d.Page) is not { } map) return;
        var (pageBox, _) = _vm.PlacedTextPageBox(d.Page);
        var space = _vm.GuideSpaceFor(d.Page);
        // A group with null move bounds has no box to guide, so no guided move is armed and the
        // drag proceeds without snapping.
        if (ViewModels.PdfViewerViewModel.MoveBounds(group) is not { IsNull: false } bounds) return;
        // A turned page carries its guides into the content's frame: snapping and the
        // keep-on-page clamp run where the content lives. Unrotated, it's the page box.
        bool turned = RotationOf(d.Page) != 0 && space.Rotation != 0;
        var shape = turned ? space.FromUser(bounds) : bounds;
        var loopPage = turned ? space.Page : pageBox;
        var loop = default(AlignmentGuideDrag);
        if (_vm.AlignmentGuidesEnabled)
        {
            // The headline text shape exists only in user-space coordinates, so a turned page
            // snaps the bounds box alone.
            GuideElement? headline = turned ? null
                : AlignmentTextShape.FromGroup(group, ViewModels.PdfViewerViewModel.PlacedTextCatalog).Element;
            loop = AlignmentGuideDrag.Box(shape, headline, loopPage,
                map.Scale, _vm.GuideTargetsForPage(d.Page, space), Excluding(group), DragModifiers);
        }
        var (px, py) = map.ToPage(d.StartX, d.StartY);
        // The grab point must be in the same frame as the shape, or the offset between pointer and
        // box would be skewed on a turned page.
        d.BoxGuides = GuideMove.Box(shape, turned ? space.PointFromUser(px, py) : (px, py), loop,
            r => GuideMove.KeepOnPage(r, loopPage));
        // An unturned drag records rotation zero, so SampleWordsMove skips PointFromUser and
        // VectorToUser acts as the identity.
        d.GuideSpace = turned ? space : space with { Rotation = 0 };
    }

    /// <summary>
    /// Arm a carry drag for a grabbed caret: the edited text's line boxes are the moving
    /// entity, and the grab point is the pointer's start on the page. Targets exclude the
    /// edited group's original.
    /// </summary>
    private void StartCarryGuides(PtDrag d, PlacedTextEditor ed, PlacedTextEditor.State start)
    {
        if (MapFor(d.Page) is not { } map) return;
        var (pageBox, _) = _vm.PlacedTextPageBox(d.Page);
        var space = _vm.GuideSpaceFor(d.Page);
        var font = new TextFont(
            ViewModels.PdfViewerViewModel.PlacedTextCatalog.ResolveOrSystem(start.Style.Face), start.Style.Size);
        // A turned page carries the column through the content's frame: the union of
        // the line boxes moves as one box, and the page point converts through
        // PointFromUser.
        if (RotationOf(d.Page) != 0 && space.Rotation != 0)
        {
            var lines = new TextEditorLayout(start.Text, font, start.Lanes, pageBox, start.Alignment, start.WidthIsSet)
                .LineBoxes(start.Caret, GapPage(ed));
            var column = Galvorix.Core.Geometry.RectD.Null;
            foreach (var line in lines) column = column.Union(line.GlyphBox);
            // Without any line glyph boxes there is no shape to move, so the carry starts
            // unguided.
            if (column.IsNull) return;
            var shape = space.FromUser(column);
            var loop = _vm.AlignmentGuidesEnabled
                ? AlignmentGuideDrag.Box(shape, null, space.Page, map.Scale,
                    _vm.GuideTargetsForPage(d.Page, space), ed.Original is { } original ? Excluding(original) : null, DragModifiers)
                : null;
            var (cx, cy) = map.ToPage(d.StartX, d.StartY);
            // Unlike the Words move, no KeepOnPage clamp is passed here; CarriedLanes clamps the
            // shifted lanes to the page box on each sample instead.
            d.BoxGuides = GuideMove.Box(shape, space.PointFromUser(cx, cy), loop);
            d.GuideSpace = space;
        }
        else
        {
            var carry = default(AlignmentGuideDrag);
            if (_vm.AlignmentGuidesEnabled)
                carry = AlignmentGuideDrag.Text(
                    AlignmentTextShape.FromEditor(new TextEditorLayout(start.Text, font, start.Lanes, pageBox, start.Alignment, start.WidthIsSet)
                        .LineBoxes(start.Caret, GapPage(ed)), start.Lanes, font, start.Text.Length > 0),
                    pageBox, map.Scale, _vm.GuideTargetsForPage(d.Page, space),
                    ed.Original is { } original ? Excluding(original) : null, DragModifiers);
            // The unturned carry moves the lanes themselves, and the clamp keeps the box on the
            // page while respecting the minimum width for the font.
            d.TextGuides = GuideMove.Text(start.Lanes, map.ToPage(d.StartX, d.StartY),
                spec => spec.ClampForMove(pageBox, font.MinBoxWidth, start.WidthIsSet), carry);
            d.GuideSpace = space;
        }
    }

    /// <summary>The ids the guide targets exclude for a group: its own id, plus its
    /// source's when it has a different one.</summary>
    private static object[] Excluding(PlacedTextGroup group)
    {
        var source = group.SourceId;
        // When the source id is missing or equal to the group's own id, only one id is returned,
        // so a target is never listed twice.
        return source is null || source == group.Id ? [group.Id] : [group.Id, source];
    }

    /// <summary>
    /// Words-move sampling: the pointer, taken into the guide space's frame, drives the
    /// guide move; its offset, converted back to user space, translates the group's
    /// original. Null when the move did not change.
    /// </summary>
    private static PlacedTextGroup? SampleWordsMove(PtDrag d, BoxGuideMove move,
        PlacedTextGroup original, GALVORIX.Services.Pdf.PlacedTextPainter.PageMap map, double px, double py, GuideModifiers mods)
    {
        var (rx, ry) = map.ToPage(px, py);
        // The pointer enters the guide space's frame only on a turned page; the move's offset is
        // then mapped back into user space below.
        if (d.GuideSpace.Rotation != 0) (rx, ry) = d.GuideSpace.PointFromUser(rx, ry);
        move.Sample(rx, ry, mods);
        // An unchanged move returns null, so the caller can keep its current preview and skip
        // rebuilding the group.
        if (!move.Changed) return null;
        // The move's displacement is in the guide space's frame; the group wants user
        // space (identity when unrotated).
        var (dx, dy) = d.GuideSpace.VectorToUser(move.Offset.Item1, move.Offset.Item2);
        return original.Translated(dx, dy);
    }

    /// <summary>
    /// The carried lanes for a grabbed caret: the starting lanes shifted by the move's
    /// current offset and clamped to the drag's page.
    /// </summary>
    private TextLaneSpec CarriedLanes(PtDrag d, PlacedTextEditor.State start, BoxGuideMove move)
    {
        var pageBox = _vm.PlacedTextPageBox(d.Page).Item1;
        var font = new TextFont(
            ViewModels.PdfViewerViewModel.PlacedTextCatalog.ResolveOrSystem(start.Style.Face), start.Style.Size);
        // Lanes are user-space, while the move's offset lives in the drag's frame.
        var (cdx, cdy) = d.GuideSpace.VectorToUser(move.Offset.Item1, move.Offset.Item2);
        return start.Lanes
            .Shift(cdx, cdy)
            .ClampForMove(pageBox, font.MinBoxWidth, start.WidthIsSet);
    }

    /// <summary>
    /// A turned page's carry sample: the pointer converts into the content's own frame
    /// (PointFromUser), the move samples there, and the editor shows the carried lanes.
    /// </summary>
    private void SampleTurnedCarry(PtDrag d, PlacedTextEditor.State start, PlacedTextEditor ed,
        BoxGuideMove move, GALVORIX.Services.Pdf.PlacedTextPainter.PageMap map, double px, double py)
    {
        var (rx, ry) = map.ToPage(px, py);
        (rx, ry) = d.GuideSpace.PointFromUser(rx, ry);
        move.Sample(rx, ry, DragModifiers);
        ed.SetLanesLive(CarriedLanes(d, start, move), null);
    }

    /// <summary>
    /// Re-sample a moved drag's live guides under new modifiers, without pointer motion.
    /// Returns true when a guided drag took the replay; false when no moved drag is in
    /// progress or none of its guide moves applies.
    /// </summary>
    public bool ReplayGuides(GuideModifiers mods)
    {
        // A drag that has not moved yet has nothing to re-sample, so a modifier change before
        // motion is left to the pointer path.
        if (_drag is not { Moved: true } drag) return false;
        DragModifiers = mods;

        // Original is tested first to tell a Words move from a caret carry, because both use
        // BoxGuides.
        if (drag.BoxGuides is { IsReleased: false } boxGuides && drag.Original is { } original)
        {
            // guide-driven Words move
            if (boxGuides.Replay(mods) is null) return true;
            var (dx, dy) = drag.GuideSpace.VectorToUser(boxGuides.Offset.Item1, boxGuides.Offset.Item2);
            // An unchanged move clears the preview, so the group is drawn at its original spot.
            drag.Preview = boxGuides.Changed ? original.Translated(dx, dy) : null;
        }
        else if (drag.BoxGuides is { IsReleased: false } carryGuides && drag.EditorStart is { } carryStart
                 && _vm.Editor is { } carryEditor)
        {
            // guide-driven caret carry
            if (carryGuides.Replay(mods) is null) return true;
            carryEditor.SetLanesLive(CarriedLanes(drag, carryStart, carryGuides), null);
        }
        else if (drag.TextGuides is { IsReleased: false } lanes && _vm.Editor is { } editorSession)
        {
            // guide-driven text placement
            if (lanes.Replay(mods) is { } step)
                editorSession.SetLanesLive(step.Value, null);
        }
        else
            return false;
        Repaint(drag.Page);
        return true;
    }

    /// <summary>Any placed-text drag or signature-field drag is in progress.</summary>
    public bool IsDragging => _drag is not null || _fieldDrag is not null;

    /// <summary>Whether the page has live-text state keeping it pinned: a mounted editor,
    /// a placed-text drag or a field drag on that page.</summary>
    public bool WantsPinned(int pageIndex) =>
        _vm.Editor?.PageIndex == pageIndex || _drag?.Page == pageIndex || _fieldDrag?.Page == pageIndex;

    /// <summary>True when the widget is our bar or one of the column's page canvases.</summary>
    public bool OwnsWidget(Widget widget) => ReferenceEquals(widget, _bar) || _column.IsPageCanvas(widget);
}
