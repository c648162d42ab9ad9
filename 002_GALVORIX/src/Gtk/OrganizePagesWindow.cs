/*
 * Builds and runs the modal page organizer over an OrganizePagesViewModel. It shows a flow grid of
 * page cards, each with a thumbnail and buttons that run the view model's commands. ShowAsync
 * points the view model's providers at Gtk dialogs and subscribes to page-list, status and
 * per-slot thumbnail changes. It rebuilds the grid through a local Populate, posting every
 * event-driven UI update through UiDispatcher. TileDrag holds drag state shared by the card
 * gestures, the Esc key handler and a timed auto-scroll; on release it turns the pointer position
 * into a gap via PageReorder and posts MovePageToAsync. The returned task completes when the
 * dialog's close request fires, after all handlers are unhooked.
 */
using System.Collections.Specialized;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// Per-page manipulation: drag a page to reposition it, move or rotate it, split the document at
/// a page, delete a page.
/// </summary>
internal static class OrganizePagesWindow
{
    /// <summary>
    /// Default width of the dialog.
    /// </summary>
    internal const int OrganizeDefaultWidth = 780;

    // GDK_KEY_Escape
    private const uint EscapeKey = 0xFF1B;

    /// <summary>
    /// The task carries no result for callers: edits are applied by the view model as each command
    /// runs, and the task only signals that the dialog has gone.
    /// </summary>
    public static Task ShowAsync(Window parent, OrganizePagesViewModel vm)
    {
        // TrySetResult is used so a repeated close request cannot throw once the task has already
        // completed.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = GalvorixDialogs.NewModal(parent, "Organize pages");
        dialog.SetDefaultSize(OrganizeDefaultWidth, 560);

        var root = GalvorixDialogs.ModalBox();
        root.Hexpand = true;
        root.Vexpand = true;
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText("Organize pages");
        root.Append(title);

        var subtitle = new Label { Halign = Align.Start, Wrap = true, MaxWidthChars = 64, Xalign = 0 };
        subtitle.AddCssClass("muted");
        subtitle.SetText(vm.StatusText);
        root.Append(subtitle);

        var grid = FlowBox.New();
        grid.SetSelectionMode(SelectionMode.None);
        grid.SetColumnSpacing(12);
        grid.SetRowSpacing(12);
        grid.SetHomogeneous(true);
        grid.Halign = Align.Start;
        grid.Valign = Align.Start;
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetChild(grid);
        root.Append(scroller);

        var buttons = GalvorixDialogs.ButtonRow();
        // Done only closes; cleanup and task completion happen in the close-request handler below.
        buttons.Append(GalvorixDialogs.ModalButton("Done", true, () => dialog.Close()));
        root.Append(buttons);
        dialog.SetChild(root);

        // Wire the VM's providers to the Gtk dialogs.
        vm.ConfirmDeleteProvider = () => ConfirmDeleteAsync(parent);
        // The split save dialog and the delete confirmation receive the outer parent window, not
        // this organizer dialog.
        vm.SaveSplitProvider = suggested => GalvorixDialogs.SavePdfAsync(parent, suggested);
        vm.WriteFileProvider = (path, bytes) => File.WriteAllBytesAsync(path, bytes);

        // The gesture and subs live off the widget tree, so we unhook explicitly once the window
        // closes. Cards are also cleared on each rebuild below, and each slot is subscribed only once.
        var tiles = new TileDrag(vm, grid, scroller);
        // HashSet.Add returns false for slots already hooked, so repeated Populate runs never
        // attach a second handler. The close handler unhooks exactly this set.
        var subscribed = new HashSet<PageSlot>();

        // Esc cancels an in-flight drag instead of closing the dialog.
        var keys = EventControllerKey.New();
        // Capture phase lets this handler see Escape before the dialog's children do. When no drag
        // is active, Cancel returns false and the key propagates as usual.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, args) => args.Keyval == EscapeKey && tiles.Cancel();
        dialog.AddController(keys);

        // Maps each slot to its card's Image, so a thumbnail update can swap one picture without a
        // rebuild; it is refilled on every Populate.
        Dictionary<PageSlot, Image> thumbs = [];

        // Full rebuild: empties the grid, drops drag state and image lookups, then creates one
        // card per slot in vm.Pages order.
        void Populate()
        {
            Widget? next;
            // The sibling is read before Remove, because after removal the child no longer links
            // to the rest of the grid.
            for (Widget? child = grid.GetFirstChild(); child is not null; child = next)
            {
                next = child.GetNextSibling();
                grid.Remove(child);
            }
            tiles.Clear();
            thumbs.Clear();

            foreach (var slot in vm.Pages)
            {
                // Slots that later leave vm.Pages stay subscribed until the dialog closes.
                if (subscribed.Add(slot))
                    slot.PropertyChanged += OnSlotPropertyChanged;

                var (card, thumb) = BuildCard(vm, slot);
                thumbs[slot] = thumb;
                tiles.Attach(card, slot);
                grid.Append(card);
            }
        }

        // Each slot's ThumbnailPng fires its own PropertyChanged; we marshal back to the UI thread
        // and swap only that card's image, rebuilding only when the card or image is missing.
        void OnSlotPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PageSlot.ThumbnailPng) || sender is not PageSlot changed) return;
            UiDispatcher.Post(() =>
            {
                // Falls back to a full rebuild when the slot has no card yet, or when its PNG is
                // empty or fails to decode.
                if (thumbs.TryGetValue(changed, out var image) && DecodeTexture(changed.ThumbnailPng) is { } texture)
                    image.SetFromPaintable(texture);
                else
                    Populate();
            });
        }

        // Every collection change, even a single move, rebuilds all cards; posting keeps the
        // rebuild on the UI thread.
        void OnPagesChanged(object? sender, NotifyCollectionChangedEventArgs e) => UiDispatcher.Post(Populate);

        void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OrganizePagesViewModel.StatusText))
                UiDispatcher.Post(() => subtitle.SetText(vm.StatusText));
        }

        vm.Pages.CollectionChanged += OnPagesChanged;
        vm.PropertyChanged += OnVmPropertyChanged;
        // Returning false lets the close go ahead. Handlers are removed first, so no posted update
        // targets a dialog that is going away.
        dialog.OnCloseRequest += (_, _) =>
        {
            vm.Pages.CollectionChanged -= OnPagesChanged;
            vm.PropertyChanged -= OnVmPropertyChanged;
            foreach (var slot in subscribed) slot.PropertyChanged -= OnSlotPropertyChanged;
            subscribed.Clear();
            tcs.TrySetResult(true);
            return false;
        };

        // Cards exist before the dialog is shown; their thumbnails may still be empty.
        Populate();
        dialog.Present();

        // Kick off the render pass for the initial set of page thumbnails. The dialog is already
        // visible at this point; the images fill in as each one decodes.
        _ = vm.LoadThumbnailsAsync();

        return tcs.Task;
    }

    /// <summary>
    /// Returns the Image with the card so ShowAsync can swap it later. Every button captures the
    /// slot rather than an index, so commands still reach the right page after reorders.
    /// </summary>
    private static (Widget Card, Image Thumbnail) BuildCard(OrganizePagesViewModel vm, PageSlot slot)
    {
        var card = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 8);
        card.AddCssClass("card");
        card.AddCssClass("organize-card");
        card.WidthRequest = 158;
        // Breathing room so the card's border reads against its neighbours.
        card.MarginStart = 2;
        card.MarginEnd = 2;
        card.MarginTop = 2;
        card.MarginBottom = 2;

        var thumb = new Image { Halign = Align.Center, Valign = Align.Center };
        thumb.SetPixelSize(120);
        thumb.MarginTop = 10;
        if (DecodeTexture(slot.ThumbnailPng) is { } texture) thumb.SetFromPaintable(texture);
        card.Append(thumb);

        var caption = new Label { Halign = Align.Center };
        caption.AddCssClass("muted");
        // The number is fixed when the card is built and only changes when Populate rebuilds the
        // cards.
        caption.SetText("Page " + slot.Number);
        card.Append(caption);

        var controls = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 6);
        controls.Halign = Align.Center;
        controls.Append(CardButton("↑", () => vm.MoveUpCommand.Execute(slot)));
        controls.Append(CardButton("↓", () => vm.MoveDownCommand.Execute(slot)));
        controls.Append(CardGlyphButton(ToolbarGlyph.RotateLeft, "Rotate left", () => vm.RotateLeftCommand.Execute(slot)));
        controls.Append(CardGlyphButton(ToolbarGlyph.RotateRight, "Rotate right", () => vm.RotateRightCommand.Execute(slot)));
        card.Append(controls);

        var edit = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 6);
        edit.Halign = Align.Center;
        edit.Append(CardButton("Split", () => vm.SplitHereCommand.Execute(slot)));
        var delete = CardButton("Delete", () => vm.DeleteCommand.Execute(slot));
        delete.AddCssClass("muted");
        edit.Append(delete);
        card.Append(edit);
        edit.MarginBottom = 6;

        return (card, thumb);
    }

    /// <summary>
    /// One instance per dialog. The gesture callbacks on every card, the Esc handler and the scroll
    /// timer all share these fields.
    /// </summary>
    private sealed class TileDrag(OrganizePagesViewModel vm, FlowBox grid, ScrolledWindow scroller)
    {
        public void Attach(Widget card, PageSlot slot)
        {
            // Cards are kept in Populate order, which is vm.Pages order; UpdateDrop scans this
            // list.
            cards.Add((card, slot));
            var drag = GestureDrag.New();
            // Begin only records state. Nothing visible happens until Update crosses the
            // threshold, so a press with little movement never reorders.
            drag.OnDragBegin += (_, args) =>
            {
                from = slot;
                fromCard = card;
                dragging = false;
                start = (args.StartX, args.StartY);
                offset = (0, 0);
            };
            drag.OnDragUpdate += (_, args) => Update(args.OffsetX, args.OffsetY);
            drag.OnDragEnd += (_, args) => End(args.OffsetX, args.OffsetY);
            drag.OnCancel += (_, _) => Cancel();
            card.AddController(drag);
        }

        /// <summary>
        /// Cancels any drag in progress and forgets the attached cards.
        /// </summary>
        public void Clear()
        {
            // Cancel runs first so the marked card loses its drop class and the scroll timer stops
            // before the card list is dropped.
            Cancel();
            cards.Clear();
        }

        /// <summary>The drag threshold GTK uses for DnD.</summary>
        private static double Threshold()
        {
            try
            {
                // Read on every call; a non-positive value or any exception falls back to 8 px.
                var t = global::Gtk.Settings.GetDefault()?.GtkDndDragThreshold ?? 8;
                return t > 0 ? t : 8;
            }
            catch { return 8; }
        }

        private void Update(double offsetX, double offsetY)
        {
            // After Cancel clears from mid-gesture, the remaining updates of that gesture do
            // nothing.
            if (from is null || fromCard is null) return;

            offset = (offsetX, offsetY);
            if (!dragging)
            {
                // For example, an offset of (5, 6) is about 7.8 px, under the default 8, so no
                // drag starts yet. A busy view model or a single page also blocks it. Once
                // started, dragging stays on until End or Cancel.
                if (Math.Sqrt(offsetX * offsetX + offsetY * offsetY) < Threshold()
                    || vm.IsBusy || vm.PageCount < 2) return;
                dragging = true;
            }

            UpdateDrop();
            UpdateScroll();
        }

        // Marks the card nearest the pointer with a drop line. The pointer is at start + offset
        // (widget-relative).
        private void UpdateDrop()
        {
            // Resetting first means every early return below leaves no line and a gap of -1.
            ClearLine();
            gap = -1;
            if (from is null || fromCard is null) return;
            double pointerX, pointerY;
            try
            {
                // start is the press point inside the dragged card, so start + offset converted
                // into grid coordinates is the pointer.
                if (!fromCard.TranslateCoordinates(grid, start.X + offset.X, start.Y + offset.Y,
                        out pointerX, out pointerY)) return;
            }
            catch { return; }

            var x = pointerX; var y = pointerY;
            // The card under the pointer, by a weighted distance from the pointer to its box.
            // Overlapping hit boxes pick the nearest one rather than whichever happens to be listed first.
            var index = -1;
            var best = double.MaxValue;
            var after = false;
            for (var i = 0; i < cards.Count; i++)
            {
                var widget = cards[i].Card;
                double cardX, cardY;
                try
                {
                    if (!widget.TranslateCoordinates(grid, 0, 0, out cardX, out cardY)) continue;
                }
                catch { continue; }

                var width = widget.GetWidth();
                var height = widget.GetHeight();
                if (width <= 0 || height <= 0) continue;

                // Each axis is zero when the pointer lies within the card's span, and otherwise
                // the distance to the nearer edge. A card spanning x 100..258 with the pointer at
                // x 80 gives dx 20; with dy 0, d = 20. A card one row off with dy 10 scores 40 and
                // loses.
                var dx = Math.Max(Math.Max(cardX - x, 0), x - (cardX + width));
                var dy = Math.Max(Math.Max(cardY - y, 0), y - (cardY + height));
                // Vertical distance dominates: a miss a row away means far worse than the same miss a
                // column away.
                var d = dx + 4 * dy;
                // Strict comparison keeps the earlier card on a tie.
                if (d >= best) continue;

                best = d;
                index = i;
                after = PageReorder.IsPastMiddle(x - cardX, width);
            }
            if (index < 0) return;

            // Positions come from vm.Pages, not from the cards list, so they match what the view
            // model will move.
            var fromIndex = vm.Pages.IndexOf(from);
            var overIndex = vm.Pages.IndexOf(cards[index].Slot);
            if (fromIndex < 0 || overIndex < 0) return;

            gap = PageReorder.Gap(overIndex, after);
            // When Destination yields null, no line is drawn but gap keeps its value; End
            // recomputes Destination with the same gap and then makes no move.
            if (PageReorder.Destination(fromIndex, gap, vm.PageCount) is null) return;

            marked = cards[index].Card;
            marked.AddCssClass(after ? "drop-after" : "drop-before");
        }

        private void ClearLine()
        {
            if (marked is null) return;
            marked.RemoveCssClass("drop-before");
            marked.RemoveCssClass("drop-after");
            marked = null;
        }

        /// <summary>
        /// Stopping the timer first keeps it from running UpdateDrop after the state below is
        /// cleared.
        /// </summary>
        private void End(double offsetX, double offsetY)
        {
            StopScroll();
            // A press that never crossed the threshold only resets from; fromCard is overwritten
            // at the next begin.
            if (!dragging || from is not { } slot)
            {
                from = null;
                return;
            }

            offset = (offsetX, offsetY);
            // Recomputes the target from the release offset, so the drop matches where the pointer
            // ended.
            UpdateDrop();

            var fromIndex = vm.Pages.IndexOf(slot);
            // Kept in locals because the fields are cleared before the move is posted.
            var gap = this.gap;
            var pageCount = vm.PageCount;

            // Clear the drag state now; post the move so the gesture unwinds first.
            ClearLine();
            dragging = false;
            from = null;
            fromCard = null;

            if (fromIndex < 0 || PageReorder.Destination(fromIndex, gap, pageCount) is not { } to) return;
            // The slot, not its old index, goes to the view model, and the returned task is
            // discarded.
            UiDispatcher.Post(() => _ = vm.MovePageToAsync(slot, to));
        }

        /// <summary>Scrolls while the pointer is near the top or bottom edge of the scroller.</summary>
        private void UpdateScroll()
        {
            // Speed is pixels per tick and grows the deeper the pointer sits inside the 32 px edge
            // band. At y = 10 it is (32 - 10) / 2 + 2 = 13 upward; at y = -40 it would be 38,
            // capped at 20.
            double speed = 0;
            if (fromCard is not null)
            {
                try
                {
                    if (fromCard.TranslateCoordinates(scroller, start.X + offset.X, start.Y + offset.Y, out _, out var y))
                    {
                        var view = scroller.GetHeight();
                        if (y < ScrollEdge) speed = -Math.Min(MaxScrollSpeed, (ScrollEdge - y) / 2 + 2);
                        else if (view > 0 && y > view - ScrollEdge)
                            speed = Math.Min(MaxScrollSpeed, (y - (view - ScrollEdge)) / 2 + 2);
                    }
                }
                catch { speed = 0; }
            }

            scrollSpeed = speed;
            if (speed == 0)
            {
                StopScroll();
                return;
            }
            // A running timer reads scrollSpeed on every tick, so a single timer picks up new
            // speeds without being restarted.
            if (scroll != 0) return;

            // Priority 0 with a 30 ms interval; returning false from the callback ends the timer.
            scroll = GLib.Functions.TimeoutAdd(0, 30, () =>
            {
                if (!dragging || scrollSpeed == 0)
                {
                    scroll = 0;
                    return false;
                }

                var adjustment = scroller.GetVadjustment();
                var kept = adjustment.Value;
                // The upper bound is Upper - PageSize; Math.Max keeps it at Lower when the content
                // is shorter than the view.
                var target = Math.Clamp(adjustment.Value + scrollSpeed, adjustment.Lower,
                    Math.Max(adjustment.Lower, adjustment.Upper - adjustment.PageSize));
                // Steps under half a pixel are skipped. At either end of the range the value stays
                // put, so the offset change below is zero.
                if (Math.Abs(target - adjustment.Value) >= 0.5) adjustment.Value = target;

                // The scroll moved the content under a still pointer: keep the dragged card under
                // it, or the line would lag the pointer by however far we just scrolled.
                offset.Y += adjustment.Value - kept;

                // The drop line is recomputed against the content that just scrolled under the
                // pointer.
                UpdateDrop();
                return true;
            });
        }

        /// <summary>
        /// The speed is zeroed even when no timer exists, so a timer started later stops itself on
        /// its first tick.
        /// </summary>
        private void StopScroll()
        {
            scrollSpeed = 0;
            if (scroll == 0) return;
            try { GLib.Functions.SourceRemove(scroll); }
            catch { }
            scroll = 0;
        }

        /// <summary>
        /// Drops the in-flight drag without applying it; returns whether a drag was in progress.
        /// </summary>
        public bool Cancel()
        {
            // Read before the reset, because the Esc handler uses this to decide whether it
            // consumed the key.
            var wasDragging = dragging;
            StopScroll();
            ClearLine();
            dragging = false;
            from = null;
            fromCard = null;
            gap = -1;
            return wasDragging;
        }

        private const double ScrollEdge = 32;
        private const double MaxScrollSpeed = 20;

        private readonly List<(Widget Card, PageSlot Slot)> cards = [];
        private PageSlot? from;
        private Widget? fromCard;
        private (double X, double Y) start;
        private (double X, double Y) offset;
        private bool dragging;
        /// <summary>
        /// -1 means no drop target has been found.
        /// </summary>
        private int gap = -1;
        private Widget? marked;
        /// <summary>
        /// GLib source id of the scroll timer; 0 means none is running.
        /// </summary>
        private uint scroll;
        private double scrollSpeed;
    }

    private static Button CardButton(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The task is true only through the Delete button. Cancel or closing the window yields false.
    /// </summary>
    private static Task<bool> ConfirmDeleteAsync(Window parent)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = GalvorixDialogs.NewModal(parent, "Delete page?");
        var box = GalvorixDialogs.ModalBox();
        box.Append(GalvorixDialogs.WrapLabel("Remove this page from the document? You can't undo this."));
        var buttons = GalvorixDialogs.ButtonRow();

        void Finish(bool ok)
        {
            // The result is set before Close, so the close-request handler's TrySetResult(false)
            // finds the task already complete and changes nothing.
            tcs.TrySetResult(ok);
            dialog.Close();
        }

        buttons.Append(GalvorixDialogs.ModalButton("Cancel", false, () => Finish(false)));
        buttons.Append(GalvorixDialogs.ModalButton("Delete", true, () => Finish(true)));
        box.Append(buttons);
        dialog.SetChild(box);
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(false); return false; };
        dialog.Present();
        return tcs.Task;
    }

    private static Button CardGlyphButton(ToolbarGlyph glyph, string tooltip, Action onClick)
    {
        var button = Button.New();
        button.AddCssClass("flat");
        button.TooltipText = tooltip;
        var image = new Image();
        image.SetPixelSize(18);
        // The glyph is rendered at 36 px and displayed at 18. If rendering or decoding fails, the
        // button keeps an empty image, with its tooltip and accessible label still set.
        var png = ToolbarGlyphs.RenderPng(glyph, GalvorixTheme.Palette.Text, 36);
        if (png is not null)
        {
            try { image.SetFromPaintable(Texture.NewFromBytes(GLib.Bytes.New(png))); }
            catch { }
        }
        button.SetChild(image);
        PlacedTextView.SetAccessibleLabel(button, tooltip);
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>Gtk's own decoder, for the PNGs this app renders.</summary>
    private static Texture? DecodeTexture(byte[]? png)
    {
        // Null or empty input yields null: BuildCard then leaves the image blank, and the
        // thumbnail handler falls back to a rebuild.
        if (png is not { Length: > 0 }) return null;
        try { return Texture.NewFromBytes(GLib.Bytes.New(png)); }
        catch { return null; }
    }
}
