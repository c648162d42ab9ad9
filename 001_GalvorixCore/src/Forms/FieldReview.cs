/*
 * Static, stateless rules for reviewing detected form fields: the banner text, geometry that moves
 * or stretches a field while keeping it on the page, the view-space chrome and delete badge, hit
 * testing, and mapping of presses and keys to actions. Chrome produces the handle rectangles that
 * Hit tests against, and Press turns the resulting FieldHit into a FieldPress. IsDrag separates a
 * click from a drag before Moved or Resized is applied. Nothing is stored between calls.
 */
using System.Globalization;
using System.Text;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

public static class FieldReview
{
    /// <summary>
    /// MinWidth and DragThreshold are compared with page-space values, while HandleWidth and the
    /// two reach values are used on view rectangles; each reach widens a hit area beyond its drawn
    /// rectangle.
    /// </summary>
    public const double MinWidth = 24, HandleWidth = 10,
        HandleReach = 4, BadgeReach = 3,
        SelectionStrokeWidth = 2, HandleRimWidth = 1.5,
        DragThreshold = 2;

    public const string MessageTooltip =
        "Only the fields Detect Fields added can be moved or removed. Press Done to type in them.";

    public const string DoneTitle = "Done";
    public const string DoneTooltip = "Finish reviewing the fields and type in them";

    public static string Message(int count)
    {
        // Only a count of exactly 1 gets the singular; for example, 0 gives "0 fields" with
        // invariant digits.
        var number = count == 1 ? "1 field" : count.ToString(CultureInfo.InvariantCulture) + " fields";
        return number + " found. Click a field to select it. Delete removes it. "
            + "Drag to move it, or drag an end to make it longer or shorter.";
    }

    /// <summary>
    /// Review is over once no detected fields remain.
    /// </summary>
    public static bool EndsWhenCountIs(int detectedFieldCount) => detectedFieldCount == 0;

    /// Stretch one end to an x, never past the page edge and never until the field is smaller
    /// than MinWidth. Height is untouched – text is one row.
    public static RectD Resized(RectD bounds, FieldEnd end, double x, RectD pageBox)
    {
        // Never refuse to grow a field the caller made narrower than MinWidth.
        var min = Math.Min(MinWidth, bounds.Width);
        // For the start end, the new MinX is x limited to at least the page's MinX and at most
        // MaxX - min, and the width is the rest up to the fixed MaxX. For example, MaxX 150 and x
        // 140 gives MinX 126 and width 24. The end side mirrors this against MinX + min and the
        // page's MaxX.
        return end == FieldEnd.Start
            ? new(Math.Min(Math.Max(x, pageBox.MinX), bounds.MaxX - min), bounds.Y,
                bounds.MaxX - Math.Min(Math.Max(x, pageBox.MinX), bounds.MaxX - min), bounds.Height)
            : new(bounds.X, bounds.Y,
                Math.Max(Math.Min(x, pageBox.MaxX), bounds.MinX + min) - bounds.MinX, bounds.Height);
    }

    /// Move a field, kept inside the page.
    public static RectD Moved(RectD bounds, double dx, double dy, RectD pageBox)
    {
        var moved = bounds.Offset(dx, dy);
        // The inner Max keeps a field wider than the page pinned to the page's left or top edge
        // instead of pushing it past that edge.
        var x = Math.Min(Math.Max(moved.MinX, pageBox.MinX), Math.Max(pageBox.MaxX - moved.Width, pageBox.MinX));
        var y = Math.Min(Math.Max(moved.MinY, pageBox.MinY), Math.Max(pageBox.MaxY - moved.Height, pageBox.MinY));
        return new(x, y, moved.Width, moved.Height);
    }

    /// <summary>
    /// This is a Euclidean distance, so (1, 1) is about 1.41 and stays a click, while (2, 0) counts
    /// as a drag.
    /// </summary>
    public static bool IsDrag(double dxPage, double dyPage) =>
        Math.Sqrt(dxPage * dxPage + dyPage * dyPage) >= DragThreshold;

    public static FieldChrome Chrome(RectD viewRect)
    {
        // Each handle is 6 taller than the field, centred on it vertically and centred
        // horizontally on one end.
        var height = viewRect.Height + 6;
        var midY = viewRect.MidY - height / 2;
        return new(viewRect,
            new(viewRect.MinX - HandleWidth / 2, midY, HandleWidth, height),
            new(viewRect.MaxX - HandleWidth / 2, midY, HandleWidth, height));
    }

    public static FieldHit? Hit(double x, double y, FieldChrome chrome, RectD? deleteBadge = null)
    {
        // Handles are tested before the badge and the body, so a press near an end resizes rather
        // than deletes or selects.
        if (chrome.StartHandle.Inset(-HandleReach, -HandleReach).Contains(x, y)) return FieldHit.Start;
        if (chrome.EndHandle.Inset(-HandleReach, -HandleReach).Contains(x, y)) return FieldHit.End;
        if (deleteBadge is { } badge && badge.Inset(-BadgeReach, -BadgeReach).Contains(x, y)) return FieldHit.Delete;
        return chrome.Rect.Contains(x, y) ? FieldHit.Body : null;
    }

    /// The delete badge hangs below the field, on its right end, so the two handles and the
    /// body stay clear; above it or pulled inside the viewport when there is no room below.
    public static RectD DeleteBadge(RectD viewRect, RectD? viewport)
    {
        var sizes = new TextFrameGeometry.Sizes(viewRect.Height);
        var size = sizes.Control;
        var gap = sizes.Gap;
        var placed = new RectD(viewRect.MaxX - size, viewRect.MaxY + gap, size, size);
        // Without a usable viewport the badge stays below the field.
        if (viewport is not { } value || value.IsNull) return placed;
        var inside = value.Inset(2, 2);
        // A viewport that is empty after the 2-unit inset cannot be fitted, so the badge stays
        // below.
        if (inside.Width <= 0 || inside.Height <= 0 || inside.Contains(placed)) return placed;
        var above = new RectD(viewRect.MaxX - size, viewRect.MinY - gap - size, size, size);
        if (inside.Contains(above)) return above;
        // Neither below nor above fits, so the badge is clamped inside the viewport.
        var x = Math.Min(Math.Max(placed.MinX, inside.MinX), Math.Max(inside.MaxX - size, inside.MinX));
        var y = Math.Min(Math.Max(placed.MinY, inside.MinY), Math.Max(inside.MaxY - size, inside.MinY));
        return new(x, y, size, size);
    }

    /// <summary>
    /// A field that merely touches a viewport edge still counts as visible.
    /// </summary>
    public static RectD? ShownDeleteBadge(RectD viewRect, RectD viewport, bool canDelete) =>
        !canDelete || viewRect.MinX > viewport.MaxX || viewRect.MaxX < viewport.MinX
        || viewRect.MinY > viewport.MaxY || viewRect.MaxY < viewport.MinY
            ? null
            : DeleteBadge(viewRect, viewport);

    /// <summary>
    /// A double press on the body types in the field. A press that misses the chrome but lands on a
    /// field moves it, and any other miss gives null.
    /// </summary>
    public static FieldPress? Press(int clickCount, FieldHit? hit, bool onAField) => hit switch
    {
        FieldHit.Start => FieldPress.StretchStart,
        FieldHit.End => FieldPress.StretchEnd,
        FieldHit.Delete => FieldPress.Delete,
        FieldHit.Body => clickCount >= 2 ? FieldPress.Type : FieldPress.Select,
        _ => !onAField ? null : clickCount >= 2 ? FieldPress.Type : FieldPress.Move,
    };

    public static bool StartsTyping(FieldKeyPress key)
    {
        if (key.FunctionKey) return false;
        // AltGr combinations can report Control, so they are still allowed to type.
        if ((key.Control || key.Command) && !key.AltGr) return false;
        if (string.IsNullOrEmpty(key.Text)) return false;
        foreach (var scalar in key.Text.EnumerateRunes())
        {
            if (scalar.Value is >= 0xF700 and <= 0xF7FF) return false; // Cocoa function-key area
            if (Rune.IsWhiteSpace(scalar)) return false;
            var category = Rune.GetUnicodeCategory(scalar);
            // One whitespace, control or format rune rejects the whole text.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format) return false;
        }
        return true;
    }

    /// <summary>
    /// During review, Delete with no selection and Tab are consumed without effect, and Paste only
    /// beeps.
    /// </summary>
    public static FieldKeyAction ReviewKeyAction(FieldCommandKey key, bool fieldSelected) => key switch
    {
        FieldCommandKey.Delete or FieldCommandKey.Backspace => fieldSelected
            ? FieldKeyAction.RemoveSelected : FieldKeyAction.Swallow,
        FieldCommandKey.Escape => FieldKeyAction.EndReview,
        FieldCommandKey.Tab or FieldCommandKey.BackTab => FieldKeyAction.Swallow,
        FieldCommandKey.Paste => FieldKeyAction.Beep,
        _ => FieldKeyAction.Default,
    };

    /// <summary>
    /// Keys while a field is selected; only removal and Tab are intercepted.
    /// </summary>
    public static FieldKeyAction SelectedFieldKeyAction(FieldCommandKey key) => key switch
    {
        FieldCommandKey.Delete or FieldCommandKey.Backspace => FieldKeyAction.RemoveSelected,
        FieldCommandKey.Tab or FieldCommandKey.BackTab => FieldKeyAction.Swallow,
        _ => FieldKeyAction.Default,
    };
}
