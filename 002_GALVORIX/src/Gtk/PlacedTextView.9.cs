using Gtk;

using System;
using System.Runtime.InteropServices;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GALVORIX.ViewModels;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
    private enum BadgeGlyph
    {
        Return,
        Star,
        StarFilled,
        Delete
    }

    private enum DragKind
    {
        MoveBody,
        MoveTab,
        WidthStart,
        WidthEnd,
        LaneStart,
        LaneEnd,
        Grip,
        Corner,
        SelectWords,
    }

    private enum FieldDragKind
    {
        Move,
        StretchStart,
        StretchEnd,
    }

    private sealed partial class aks
    {
        internal void hhl()
        {
            this.hhf.ToggleFavorite(this.group.Text);
        }

        internal void hhm()
        {
            this.hhf._vm.DeletePlacedText(this.group);
        }

        internal void hhn()
        {
            if (this.hhf._vm.Tool != ViewerTool.AddText)
            {
                this.hhf._vm.Tool = ViewerTool.AddText;
            }
            // Switching to the AddText tool comes before BeginNewPlacedText, so a new text box can
            // start at the clicked point even when another tool was active.
            if (this.hhf._vm.BeginNewPlacedText(this.pageIndex, this.x, this.y))
            {
                // The editor only takes focus when a new placed text really began; on a false
                // result focus stays where it was.
                this.hhf.FocusEditor();
            }
        }

        internal void hho()
        {
            this.hhf.PastePlacedTextAt(this.pageIndex, this.x, this.y);
        }

        internal void hhp(Popover a, EventArgs b)
        {
            // The page stays pinned for the column, and the second argument tells it whether the
            // open editor is on this same page.
            this.hhf._column.PinPage(this.pageIndex, this.hhf._vm.Editor?.PageIndex == this.pageIndex);
            // Unparenting is posted to the UI dispatcher rather than run inside the popover's own
            // handler; the Action is built once and cached in hhg.
            BravelyAccountGtk.UiDispatcher.Post(this.hhg ?? (this.hhg = new Action(this.hhq)));
        }

        internal void hhq()
        {
            try
            {
                // Any exception from Unparent is swallowed, so a popover that is already detached
                // does not break the close path.
                this.pop.Unparent();
            }
            catch
            {
            }
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct akg
    {
        public int page;
        public double px;
        public double py;
        public PlacedTextEditor ed;
        public TextFrameGeometry geometry;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct akh
    {
        public int page;
        public double px;
        public double py;
        public PlacedTextGroup group;
        public TextFrameGeometry geometry;
    }
}
