/*
 * Turns shape points into and out of the guide system's (X, Y) tuples, and builds what guide
 * snapping needs for a line being drawn or dragged. A gesture first fixes an anchor and the room,
 * meaning the page shrunk by the stroke weight. A returned function then maps each pointer
 * position and Shift state to the constrained moving end through ShapeGeometry. WithDraggedEnd
 * writes the snapped result back into the model. Lines and closed shapes become different guide
 * targets.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;

namespace Galvorix.Core.Shapes;

// 把形状的几何交给引导吸附：线段给出可见元素和端点目标，闭合形状只作为矩形目标。
public static class ShapeGuides
{
    public static (double X, double Y) ToGuide(PointD p) => (p.X, p.Y);

    public static PointD FromGuide((double X, double Y) p) => new(p.X, p.Y);

    // 锚点限制在按笔宽收缩后的页面范围内。
    public static (PointD Anchor, RectD Room) DrawingAnchor(PointD pressed, double weight, RectD page)
    {
        var room = ShapeGeometry.LineRoom(page, weight);
        return (ShapeGeometry.Clamped(pressed, room), room);
    }

    // 拖动时另一端就是拖动前的端点；房间不随端点移动。
    public static (PointD Anchor, RectD Room) DraggingAnchor(ShapeModel line, bool movingStart, RectD page)
    {
        ArgumentNullException.ThrowIfNull(line);
        return (movingStart ? line.End : line.Start, ShapeGeometry.LineRoom(page, line.Style.Weight));
    }

    public static Func<(double X, double Y), bool, (double X, double Y)> DrawnEnd(PointD pressed, double weight, RectD page)
    {
        // Each call reruns DraftLine from the same press point and keeps only its second point,
        // the end under the pointer.
        return (pointer, shift) => ToGuide(ShapeGeometry.DraftLine(pressed, FromGuide(pointer), shift, weight, page).Item2);
    }

    public static Func<(double X, double Y), bool, (double X, double Y)> DraggedEnd(
        ShapeModel line, bool movingStart, RectD page)
    {
        ArgumentNullException.ThrowIfNull(line);
        // The lambda works from these copies of the line's ends and weight, so every pointer move
        // is measured against the line as it was before the drag.
        var start = line.Start;
        var end = line.End;
        var weight = line.Style.Weight;
        return (pointer, shift) =>
        {
            var (newStart, newEnd) = ShapeGeometry.MovedLineEnd(start, end, movingStart, FromGuide(pointer), shift, weight, page);
            // Only the end being moved is handed back to the guides.
            return ToGuide(movingStart ? newStart : newEnd);
        };
    }

    public static ShapeModel WithDraggedEnd(ShapeModel line, bool movingStart, (double X, double Y) end)
    {
        ArgumentNullException.ThrowIfNull(line);
        var p = FromGuide(end);
        // Only one end changes; WithEnds uses a with-copy, so id, kind, page and style stay.
        return movingStart ? line.WithEnds(p, line.End) : line.WithEnds(line.Start, p);
    }

    // 只有线段给出引导元素，按含笔宽的可见矩形计；矩形不能被伪装成线段。
    public static GuideElement? Seen(ShapeModel shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        return shape.IsLine ? new GuideElement(shape.VisibleRect) : null;
    }

    // 隐藏中的形状仍是参考目标，由 hidden 标出。
    public static GuideTarget Target(ShapeModel shape, bool hidden = false)
    {
        ArgumentNullException.ThrowIfNull(shape);
        // A line target is built from both ends and the stroke weight. A closed shape becomes a
        // Shape target over its frame, with no extra geometry.
        return shape.IsLine
            ? GuideTarget.ForLine(ToGuide(shape.Start), ToGuide(shape.End), shape.Style.Weight, shape.Id, hidden)
            : new GuideTarget(GuideTargetKind.Shape, shape.Rect, null, shape.Id, hidden);
    }
}
