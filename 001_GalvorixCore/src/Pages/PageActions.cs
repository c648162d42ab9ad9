/*
 * Describes the page menu's actions and decides, from a snapshot of document state, whether each
 * can run and what its text says. PageActionContext carries the page count, current index and
 * permissions. Its TargetIndex clamps the index (index 9 of 5 pages becomes 4, -2 becomes 0, no
 * pages gives null), and every predicate and label reads that. UnavailableReason checks for pages
 * first, then permission, then position; IsAvailable and Help are built on it. Menu order and
 * separators come from All, Group and StartsGroup.
 */
using System.Globalization;

namespace Galvorix.Core.Pages;

/// <summary>What acting on one page would do to the live document right now, carried as data rather
/// than read from the session.</summary>
public readonly record struct PageActionContext(
    int PageCount,
    int CurrentIndex,
    bool CanOrganizePages,
    bool CanInsertPages,
    bool IsRecognizingText = false)
{
    /// <summary>The current page, clamped into range independently of whoever computed it.</summary>
    public int? TargetIndex => this.PageCount is <= 0 ? null
        : Math.Min(Math.Max(this.CurrentIndex, 0), this.PageCount - 1);
}

/// <summary>The page actions, in display order.</summary>
public enum PageAction
{
    /// <summary>
    /// All repeats this order by hand. A member added here but not there makes IndexOf, and so
    /// StartsGroup, throw.
    /// </summary>
    Organize,
    InsertBlank,
    Merge,
    Split,
    Delete,
    MoveUp,
    MoveDown,
}

/// <summary>Names and predicates for <see cref="PageAction"/>. Every user-visible word lives here and
/// nowhere else; <see cref="RawValue"/> is deliberately not among them.</summary>
public static class PageActions
{
    /// <summary>
    /// These reasons are appended after an action's label by Help, joined with ". ".
    /// </summary>
    public const string NoPageEditingReason = "This document doesn't allow page editing.";
    public const string NoPagesReason = "There are no pages.";
    public const string RecognizingTextReason = "Wait for text recognition to finish.";
    public const string OnlyOnePageToSplitReason = "There's only one page to split.";
    public const string SplitOnFirstPageReason = "Move to a later page to split there.";
    public const string KeepOnePageReason = "A PDF must keep at least one page.";
    public const string FirstPageReason = "Page 1 is already the first page.";

    /// <summary>The declaration order.</summary>
    public static IReadOnlyList<PageAction> All { get; } =
    [
        PageAction.Organize,
        PageAction.InsertBlank,
        PageAction.Merge,
        PageAction.Split,
        PageAction.Delete,
        PageAction.MoveUp,
        PageAction.MoveDown,
    ];

    /// <summary>
    /// These are stable lowercase identifiers, used to build AutomationId. A value outside the
    /// enum, such as one cast from an int, throws.
    /// </summary>
    public static string RawValue(this PageAction action) => action switch
    {
        PageAction.Organize => "organize",
        PageAction.InsertBlank => "insertBlank",
        PageAction.Merge => "merge",
        PageAction.Split => "split",
        PageAction.Delete => "delete",
        PageAction.MoveUp => "moveUp",
        PageAction.MoveDown => "moveDown",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    public static string MenuTitle(this PageAction action) => action switch
    {
        PageAction.Organize => "Organize Pages…",
        PageAction.InsertBlank => "Insert Blank Page",
        PageAction.Merge => "Merge PDFs…",
        PageAction.Split => "Split at Current Page…",
        PageAction.Delete => "Delete Current Page",
        PageAction.MoveUp => "Move Page Up",
        PageAction.MoveDown => "Move Page Down",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    /// <summary>SF Symbol names are load-bearing correctness, not decoration — a name that fails to
    /// resolve draws nothing, with no error anywhere.</summary>
    public static string MacSymbol(this PageAction action) => action switch
    {
        PageAction.Organize => "rectangle.grid.2x2",
        PageAction.InsertBlank => "doc.badge.plus",
        PageAction.Merge => "square.stack.3d.down.right",
        PageAction.Split => "scissors",
        PageAction.Delete => "trash",
        PageAction.MoveUp => "arrow.up",
        PageAction.MoveDown => "arrow.down",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    /// <summary>
    /// Only whether neighbouring items in All differ matters: StartsGroup compares each item with
    /// the one before it.
    /// </summary>
    public static int Group(this PageAction action) => action switch
    {
        PageAction.Organize => 0,
        PageAction.InsertBlank => 1,
        PageAction.Merge or PageAction.Split => 2,
        PageAction.Delete or PageAction.MoveUp or PageAction.MoveDown => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    public static bool StartsGroup(this PageAction action)
    {
        int index = IndexOf(action);
        // The first item never starts a group. Merge follows InsertBlank (group 1 then 2), so it
        // does; Split follows Merge in the same group, so it doesn't.
        return index > 0 && All[index - 1].Group() != action.Group();
    }

    /// <summary>
    /// For example, InsertBlank gives "pages.action.insertBlank".
    /// </summary>
    public static string AutomationId(this PageAction action) => $"pages.action.{action.RawValue()}";

    /// <summary>The 0-based index <paramref name="action"/> moves the subject to, or null past either
    /// end, or for any action that moves nothing.</summary>
    public static int? Destination(this PageAction action, int index, int pageCount)
    {
        // A move that would stay put returns null: MoveDown at index 4 of 5 pages clamps to 4,
        // while MoveUp at index 3 gives 2.
        if (pageCount <= 0 || index < 0 || index >= pageCount)
            return null;
        int to = action switch
        {
            PageAction.MoveUp => Math.Max(0, index - 1),
            PageAction.MoveDown => Math.Min(pageCount - 1, index + 1),
            _ => index,
        };
        return to == index ? null : to;
    }

    /// <summary>Which page is current once the current one is gone: its successor where one exists,
    /// else the new last page.</summary>
    public static int? CurrentAfterDelete(int index, int pageCount) =>
        pageCount > 1 && index >= 0 && index < pageCount ? Math.Min(index, pageCount - 2) : null;

    /// <summary>null when <paramref name="action"/> would do something on this context.</summary>
    public static string? UnavailableReason(this PageAction action, PageActionContext context)
    {
        // The empty document is checked before any permission, so it reports NoPagesReason even
        // when editing is also forbidden.
        if (context.TargetIndex is not { } index)
            return NoPagesReason;

        switch (action)
        {
            case PageAction.InsertBlank:
                // Insertion has its own permission. When it is denied while text recognition runs,
                // the reason says to wait rather than that editing is disallowed.
                return context.CanInsertPages ? null
                    : context.IsRecognizingText ? RecognizingTextReason : NoPageEditingReason;
            case PageAction.Organize:
            case PageAction.Merge:
                return context.CanOrganizePages ? null : NoPageEditingReason;
            case PageAction.Split:
                // Permission is checked first, then the page count, then position. Splitting at
                // page 1 is refused because it would save every page as the new PDF.
                return !context.CanOrganizePages ? NoPageEditingReason
                    : context.PageCount < 2 ? OnlyOnePageToSplitReason
                    : index == 0 ? SplitOnFirstPageReason
                    : null;
            case PageAction.Delete:
                // Deleting is refused when only one page remains.
                return !context.CanOrganizePages ? NoPageEditingReason
                    : context.PageCount < 2 ? KeepOnePageReason
                    : null;
            case PageAction.MoveUp:
                return !context.CanOrganizePages ? NoPageEditingReason
                    : index == 0 ? FirstPageReason
                    : null;
            case PageAction.MoveDown:
                return !context.CanOrganizePages ? NoPageEditingReason
                    : index == context.PageCount - 1 ? LastPageReason(index + 1)
                    : null;
            default:
                // Reached only by values outside the enum.
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    public static bool IsAvailable(this PageAction action, PageActionContext context) =>
        action.UnavailableReason(context) is null;

    /// <summary>What <paramref name="action"/> would do to the current page.</summary>
    public static string Label(this PageAction action, PageActionContext context)
    {
        // With no pages this falls back to page 1 so the label still reads sensibly; Help then
        // appends NoPagesReason.
        int page = (context.TargetIndex ?? 0) + 1;
        // For example, with 10 pages and index 3 (page 4), Split reads "Split at page 4: save
        // pages 4 to 10 as a new PDF". On the last page it uses the shorter form.
        return action switch
        {
            PageAction.Organize => "Organize pages",
            PageAction.InsertBlank => Invariant($"Insert a blank page after page {page}"),
            PageAction.Merge => "Merge PDFs into this one",
            PageAction.Split => context.PageCount > page
                ? Invariant($"Split at page {page}: save pages {page} to {context.PageCount} as a new PDF")
                : Invariant($"Split at page {page} into a new PDF"),
            PageAction.Delete => Invariant($"Delete page {page}"),
            PageAction.MoveUp => Invariant($"Move page {page} up"),
            PageAction.MoveDown => Invariant($"Move page {page} down"),
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    /// <summary>The tooltip: the label, then why it can't if it can't.</summary>
    public static string Help(this PageAction action, PageActionContext context) =>
        action.UnavailableReason(context) is { } reason ? action.Label(context) + ". " + reason
        : action.Label(context);

    /// <summary>
    /// Takes a 1-based page number; UnavailableReason passes index + 1.
    /// </summary>
    public static string LastPageReason(int page) =>
        Invariant($"Page {page} is already the last page.");

    /// <summary>
    /// Performs a linear scan of All and throws for any value not listed there.
    /// </summary>
    private static int IndexOf(PageAction action)
    {
        for (int i = 0; i < All.Count; i++)
            if (All[i] == action)
                return i;
        throw new ArgumentOutOfRangeException(nameof(action));
    }

    /// <summary>
    /// Interpolated values are formatted with the invariant culture, so the text doesn't vary with
    /// the current thread culture.
    /// </summary>
    private static string Invariant(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
