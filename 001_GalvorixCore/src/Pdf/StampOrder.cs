using Galvorix.Core.Forms;
using Galvorix.Core.Marks;
using PdfSharp.Pdf;

namespace Galvorix.Core.Pdf;

/// <summary>Placement order of page annots around the form flatten: classifies each annot, restores the captured
/// stack order of the annots that came from a stack, and finds the index where the group is inserted.</summary>
public static class StampOrder
{
    /// <summary>Placement role of one page annot: members of `below` / `above` first, then placed text members,
    /// text-border Squares, form widgets and `/Link`s are `Over`, recognized markup (`MarkReader.KindOf`) is
    /// `Markup`, everything else `Other`.</summary>
    public static Role RoleOf(PdfDictionary annot, IReadOnlySet<PdfDictionary> below, IReadOnlySet<PdfDictionary> above)
    {
        if (annot == null) return Role.Other;
        if (below.Contains(annot)) return Role.Below;
        if (above.Contains(annot)) return Role.Above;
        if (PlacedTextReader.IsMember(annot) || TextBorderSquares.IsSquare(annot)
            || DetectedFieldReader.IsWidget(annot)) return Role.Over;
        if (annot.Elements.GetName("/Subtype") == "/Link") return Role.Over;
        if (MarkReader.KindOf(annot) != null) return Role.Markup;
        return Role.Other;
    }

    /// <summary>Restore the `stack` order on the annots that came from `stack`; annots not in the stack keep their
    /// position. Members keep their `/Annots` slots, re-ordered among themselves.</summary>
    public static void KeepStackOrder(PdfArray annots, IReadOnlyList<PdfDictionary> stack)
    {
        ArgumentNullException.ThrowIfNull(annots);
        ArgumentNullException.ThrowIfNull(stack);
        var idx = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        // TryAdd keeps the first position of an annot listed twice; null entries are skipped.
        for (var i = 0; i < stack.Count; i++) if (stack[i] != null) idx.TryAdd(stack[i], i);
        // With fewer than two distinct members there is nothing to reorder, so the array is left
        // untouched.
        if (idx.Count < 2) return;
        var slots = new List<int>();
        var members = new List<(PdfItem item, int order)>();
        for (var i = 0; i < annots.Elements.Count; i++)
        {
            var d = PlacedTextReader.Resolve(annots.Elements[i]);
            // Each member's slot is recorded in array order, so the sorted members refill exactly
            // the same slots.
            if (d != null && idx.TryGetValue(d, out var o)) { slots.Add(i); members.Add((annots.Elements[i], o)); }
        }
        var ordered = members.OrderBy(m => m.order).ToList();
        // Example: members in slots 1, 4, 6 with stack orders 2, 0, 1 become the stack's 0, 1, 2
        // in slots 1, 4, 6.
        for (var k = 0; k < slots.Count; k++) annots.Elements[slots[k]] = ordered[k].item;
    }

    /// <summary>The insertion index for the group: not below the last `Below` item, not above the first `Above`
    /// item, and just after the last `Markup` item that precedes the first `Over` item in that range.</summary>
    public static int InsertAt(IReadOnlyList<Role> roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        var b = 0;
        var hi = roles.Count;
        // b ends one past the last Below, or 0 when there is none.
        for (var i = 0; i < roles.Count; i++) if (roles[i] == Role.Below) b = i + 1;
        for (var i = roles.Count - 1; i >= 0; i--) if (roles[i] == Role.Above) hi = i;
        // An Above placed before the last Below would give an empty range, so the range collapses
        // to b.
        if (hi < b) hi = b;
        var t = hi;
        // Example: roles [Below, Markup, Markup, Over, Markup] give b=1, t=3, so p=3, ahead of the
        // Over item.
        for (var i = b; i < hi; i++) if (roles[i] == Role.Over) { t = i; break; }
        var p = b;
        // Markup after the first Over is ignored; with no Markup before it, the group goes right
        // after the last Below.
        for (var i = b; i < t; i++) if (roles[i] == Role.Markup) p = i + 1;
        return p;
    }

    public enum Role
    {
        /// <summary>Any annot not covered by another role.</summary>
        Other,
        /// <summary>A recognized markup stamp (`MarkReader.KindOf`).</summary>
        Markup,
        /// <summary>Placed text members, text-border Squares, form widgets and every `/Link`.</summary>
        Over,
        /// <summary>A member of the `below` set.</summary>
        Below,
        /// <summary>A member of the `above` set.</summary>
        Above
    }
}
