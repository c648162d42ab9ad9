/*
 * Declares the drag modes for placed text, three modes for field drags, and two auto-layout
 * records that each pair a page index and point (px, py) with an editor or a group plus its
 * TextFrameGeometry.
 */
using Gtk;

using System;
using System.Runtime.InteropServices;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GALVORIX.ViewModels;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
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

    /// <summary>
    /// LayoutKind.Auto lets the runtime reorder these fields, so neither struct has a fixed memory
    /// layout.
    /// </summary>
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
