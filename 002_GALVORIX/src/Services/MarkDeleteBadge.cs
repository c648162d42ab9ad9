using SkiaSharp;

namespace GALVORIX.Services;

/// <summary>
/// Where the viewer's pinned delete badge goes once a ring is down, and how presses on the
/// ring, its grips and its badge are told apart.
/// </summary>
public static class MarkDeleteBadge
{
    // Diameter of the round badge carrying the ×; Place computes `Size / 2` where it needs half.
    public const float Size = 22f;

    // The gap between the ring's corner and the badge's center, on both axes.
    public const float Offset = 17f;

    // One grip is a small square on each corner of the ring; the grab zone reaches past the
    // visible edge so it stays grabbable.
    public const float GripSize = 11f;
    /// <summary>
    /// With GripSize 11 and GripGrab 3, each grip's grab zone is 17 units square, centred on a ring
    /// corner.
    /// </summary>
    public const float GripGrab = 3f;

    // How far the badge's own grab zone grows out, symmetrically.
    public const float BadgeGrab = 3f;

    // The inset kept between the badge and the room's edges.
    public const float RoomInset = 2f;

    // The corner's slop on the bare box.
    public const double CornerSlop = 12;

    /// <summary>The ring's handles: the four grips.</summary>
    public static SKRect[] GripRects(SKRect box)
    {
        var s = GripSize;
        var half = s / 2f;
        return
        [
            SKRect.Create(box.Left - half, box.Top - half, s, s),
            SKRect.Create(box.Right - half, box.Top - half, s, s),
            SKRect.Create(box.Left - half, box.Bottom - half, s, s),
            SKRect.Create(box.Right - half, box.Bottom - half, s, s),
        ];
    }

    /// <summary>The room the badge may sit in: the page, and — docked — what's on screen.</summary>
    public static SKRect Room(double pageWidth, double pageHeight, SKRect? visible)
    {
        // Page coordinates start at the origin; the visible rect must be in the same space for the
        // intersection to mean anything.
        var page = SKRect.Create(0f, 0f, (float)pageWidth, (float)pageHeight);
        if (visible is { } seen)
        {
            // If the page and the visible rect do not overlap, Intersect leaves an empty rect, so
            // no corner fits and Place falls back to clamping.
            page.Intersect(seen);
        }

        // Shrinks the room by 2 on every side, so a placed badge never touches the page or screen
        // edge.
        page.Inflate(-RoomInset, -RoomInset);
        return page;
    }

    /// <summary>
    /// The badge goes the first free corner — UP-RIGHT first, then up-left, down-right,
    /// down-left. A corner is free when the badge fits inside the room and its center is not
    /// on any grip's grab zone.
    /// </summary>
    public static SKRect Place(SKRect box, SKRect room)
    {
        SKRect Frame(float cx, float cy) => SKRect.Create(
            cx - (Size / 2f),
            cy - (Size / 2f),
            Size,
            Size);

        var o = Offset;
        var grips = GripRects(box);
        for (var i = 0; i < grips.Length; i++)
        {
            // Badge centers are tested against the enlarged grab zones, the same zones GripAt
            // uses, so a badge never sits where a press would go to a grip.
            grips[i].Inflate(GripGrab, GripGrab);
        }

        // Each center sits 17 units out from a ring corner on both axes; with an 11-unit box edge
        // for grips plus 3 of slop, a corner grip zone reaches 8.5 out, so the badge center stays
        // clear unless the ring is tiny.
        var corners = new (float X, float Y)[]
        {
            (box.Right + o, box.Top - o),     // up-right — first choice
            (box.Left - o, box.Top - o),      // up-left
            (box.Right + o, box.Bottom + o),  // down-right
            (box.Left - o, box.Bottom + o),   // down-left
        };

        foreach (var (cx, cy) in corners)
        {
            SKRect candidate = Frame(cx, cy);
            if (!room.Contains(candidate))
            {
                continue;
            }

            if (Array.Exists(grips, g => g.Contains(cx, cy)))
            {
                continue;
            }

            return candidate;
        }

        // Every corner blocked: clamp the first-choice corner into the room.
        SKRect firstChoice = Frame(corners[0].X, corners[0].Y);
        // The Max inside each Min keeps the result from going left or above the room when the room
        // is narrower than the badge; the badge then starts at the room's left or top edge and may
        // overhang the other side.
        return SKRect.Create(
            Math.Min(Math.Max(firstChoice.Left, room.Left), Math.Max(room.Right - Size, room.Left)),
            Math.Min(Math.Max(firstChoice.Top, room.Top), Math.Max(room.Bottom - Size, room.Top)),
            Size,
            Size);
    }

    /// <summary>Which grip of the ring's, if any, is under the press.</summary>
    public static int GripAt(SKRect box, double x, double y)
    {
        SKRect[] grips = GripRects(box);
        for (int i = 0; i < grips.Length; i++)
        {
            SKRect zone = grips[i];
            zone.Inflate(GripGrab, GripGrab);
            if (zone.Contains((float)x, (float)y))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>A press on the badge's grab zone is a press on the badge — unless it lands on a
    /// grip, in which case the grip takes it.</summary>
    public static bool TakesPress(SKRect box, SKRect badge, double x, double y)
    {
        SKRect zone = badge;
        // The badge zone grows by BadgeGrab; the grip check
        // afterwards lets a grip win where the two zones overlap.
        zone.Inflate(BadgeGrab, BadgeGrab);
        return zone.Contains((float)x, (float)y) && GripAt(box, x, y) < 0;
    }

    /// <summary>The corner under a press, slop-tolerant, first match in corner order.</summary>
    public static int CornerAt(SKRect box, double x, double y, double slop)
    {
        (float Cx, float Cy)[] candidates =
        [
            (box.Left, box.Top), (box.Right, box.Top), (box.Left, box.Bottom), (box.Right, box.Bottom),
        ];
        for (int i = 0; i < candidates.Length; i++)
        {
            // Corners are tested in the order top-left, top-right, bottom-left, bottom-right, so
            // on a ring smaller than twice the slop the earlier corner wins.
            if (Math.Abs(x - candidates[i].Cx) <= slop && Math.Abs(y - candidates[i].Cy) <= slop)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>What a press means: the badge (<see cref="TakesPress"/>), a corner, or nothing.</summary>
    public static MarkPress Press(SKRect box, SKRect badge, double x, double y)
        => TakesPress(box, badge, x, y)
            ? new MarkPress(Badge: true, Corner: -1)
            : new MarkPress(Badge: false, Corner: CornerAt(box, x, y, CornerSlop));

    /// <summary>
    /// A release counts only when it lands on the badge's grab zone too — a badge touched but
    /// released elsewhere marks nothing.
    /// </summary>
    public static bool ReleaseOnBadge(SKRect badge, double x, double y)
    {
        SKRect zone = badge;
        // Uses the same enlarged zone as TakesPress, so a press and a release on the same spot
        // agree.
        zone.Inflate(BadgeGrab, BadgeGrab);
        return zone.Contains((float)x, (float)y);
    }

    public readonly record struct MarkPress(bool Badge, int Corner);
}
