namespace GALVORIX.Services;

/// <summary>
/// Page reorder by dragging thumbnails.
///
/// The index arithmetic the gesture obeys (one lift-and-insert; a null destination means "stay put"):
/// <code>
/// Gap(target, pastMiddle)      = pastMiddle ? target + 1 : target
/// Destination(source, gap, n)  = gap > source ? gap - 1 : gap   (null when invalid or unchanged)
/// </code>
/// </summary>
public static class PageReorder
{
    public const string EventName = "page_moved";

    public const string ButtonMethod = "button";

    public const string DragMethod = "drag";

    /// <summary>
    /// Past the element's midline: the caller decides which axis counts
    /// (x/width for a row, y/height for a grid).
    /// </summary>
    public static bool IsPastMiddle(double offset, double length)
    {
        // Exactly on the midline counts as before the middle, so offset 50 of length 100 keeps the
        // gap on the target.
        return offset > length / 2.0;
    }

    /// <summary>The gap index a hover points at: the target itself while the pointer is
    /// before the target's middle, target + 1 once it is past.</summary>
    public static int Gap(int target, bool pastMiddle)
    {
        return pastMiddle ? target + 1 : target;
    }

    /// <summary>
    /// Where a thumb lands; `null` means "nothing changes" — dropping onto the
    /// item's own gap is a legitimate way to declare a no-op.
    /// </summary>
    public static int? Destination(int source, int gap, int pageCount)
    {
        // Removing the source first shifts every later index down by one. Example: with source 1
        // and gap 4 the page is inserted at 3. With source 1 and gap 1 or 2 the result equals the
        // source, so null.
        var insertAt = gap > source ? gap - 1 : gap;
        // gap may equal pageCount (after the last page), but source may not; a single-page list
        // never moves.
        return pageCount <= 1 || source < 0 || source >= pageCount || gap < 0 || gap > pageCount
            || insertAt == source
            ? null
            : insertAt;
    }

    /// <summary>
    /// ONE lift-and-insert reorder, returning a NEW list (the input is never touched).
    /// Out-of-range indices return an unchanged copy.
    /// </summary>
    public static List<T> Moved<T>(IReadOnlyList<T> pages, int source, int destination)
    {
        ArgumentNullException.ThrowIfNull(pages);
        List<T> working = new(pages);
        // Destination is an index into the list after the removal, so it must be below Count;
        // Destination's output always satisfies this.
        if (source < 0 || source >= working.Count || destination < 0 || destination >= working.Count)
        {
            return working;
        }

        T moved = working[source];
        working.RemoveAt(source);
        working.Insert(destination, moved);
        return working;
    }
}
