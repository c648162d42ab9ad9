using System.Runtime.CompilerServices;

namespace Galvorix.Core.Pages;

/// <summary>
/// The toolkit-free model of "Put pages from your phone after page N". It holds the wording
/// for the insert/replace actions, the status lines, the journal keys and the page mapping, so
/// they can be tested without a dialog. User-visible wording says <b>Phone</b>. The journaled
/// source string is "scan_phone".
/// </summary>
public static class PageImport
{
    /// <summary>The insert action title.</summary>
    public const string InsertFromPhoneTitle = "Insert Pages from Phone…";

    /// <summary>The replace action title.</summary>
    public const string ReplaceFromPhoneTitle = "Replace Page from Phone…";

    /// <summary>The scan sheet title.</summary>
    public const string ScanSheetTitle = "Scan from your phone";

    /// <summary>The journal entry name.</summary>
    public const string InsertedEvent = "scan_pages_inserted";

    /// <summary>The journaled source key.</summary>
    public const string PhoneSource = "scan_phone";

    /// <summary>The action title for an insert or a replace request.</summary>
    public static string Title(bool replace) => replace ? ReplaceFromPhoneTitle : InsertFromPhoneTitle;

    /// <summary>The human wording for the menu item / placement step.</summary>
    public static string Label(int index, bool replace) => replace
        ? Invariant($"Replace page {Page(index)} with pages from your phone")
        : Invariant($"Put pages from your phone after page {Page(index)}");

    /// <summary>Why the import is unavailable in <paramref name="context"/> (the same rule as inserting a blank page), or <see langword="null"/>.</summary>
    public static string? UnavailableReason(PageActionContext context) =>
        PageActions.UnavailableReason(PageAction.InsertBlank, context);

    /// <summary>The label, followed by the reason when the import is unavailable.</summary>
    public static string Help(int index, bool replace, PageActionContext context)
    {
        string? reason = UnavailableReason(context);
        // The reason is appended after the label, separated by a period and space.
        return reason == null ? Label(index, replace) : Label(index, replace) + ". " + reason;
    }

    /// <summary>The dialog's TARGET line — what the import does for the already-chosen
    /// placement: insert puts the pages after a page; replace puts them in that page's place.</summary>
    public static string TargetLine(int index, bool replace) => replace
        ? Invariant($"The pages replace page {Page(index)}.")
        : Invariant($"The pages go after page {Page(index)}.");

    /// <summary>The outcome status of one applied import — pages added after or replacing the page at
    /// 0-based <paramref name="index"/>.</summary>
    public static string InsertedStatus(int index, int added, bool replace)
    {
        // A status needs at least one added page; zero throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(added, 1);
        int page = Page(index);
        if (replace)
            return added == 1 ? Invariant($"Replaced page {page}.")
                : Invariant($"Replaced page {page} with {added} pages.");
        return added == 1 ? Invariant($"Added 1 page after page {page}.")
            : Invariant($"Added {added} pages after page {page}.");
    }

    /// <summary>
    /// Maps a 0-based page index from before the import to after it. A replaced page maps to
    /// <see langword="null"/>; pages behind the target shift by the number of pages added.
    /// </summary>
    public static Func<int, int?> PageMap(int index, int added, bool replace)
    {
        // Validated up front so a bad index fails when the map is made, not when it is first
        // called.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfLessThan(added, 1);
        if (replace)
            return p => p == index ? null : p > index ? p + added - 1 : p;
        // Insert goes after index, so index itself and earlier pages keep their positions.
        return p => p > index ? p + added : p;
    }

    /// <summary>
    /// The current page after the import: insert moves to the first added page (right after
    /// <paramref name="index"/>); replace stays at <paramref name="index"/>, where the first
    /// added page now is.
    /// </summary>
    public static int CurrentAfter(int index, bool replace)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // After an insert at 4, page 5 is the first new page.
        return replace ? index : index + 1;
    }

    /// <summary>The journal entry's "mode" key value.</summary>
    public static string Mode(bool replace) => replace ? "replace" : "insert";

    private static int Page(int index)
    {
        // The index is 0-based, while the wording is 1-based.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        return index + 1;
    }

    /// <summary>
    /// The invariant culture keeps number formatting the same for every user.
    /// </summary>
    private static string Invariant(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
