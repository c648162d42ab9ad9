using System.Globalization;

namespace Galvorix.Core.Forms;

/// The kinds of row in the Sign Here menu.
public enum SignHereItemKind
{
    /// Opens the drawing sheet for a new signature.
    DrawSignature,
    /// One row per saved drawing; SavedIndex is the index of the one to stamp.
    SavedSignature,
    /// The non-selectable label above the saved signatures.
    Header,
    /// A separator, carried as an item a back end knows by its Kind.
    Separator,
    /// Takes the form field away.
    RemoveField,
}

/// One row of the Sign Here menu.
public sealed record SignHereItem(SignHereItemKind Kind, string Title, bool Enabled,
    int? SavedIndex = null, string? Tooltip = null);

/// <summary>
/// Builds the rows and strings of the Sign Here menu. A back end draws them.
/// </summary>
public static class SignHereMenu
{
    public const string SignHereTitle = "Sign Here";
    public const string RemoveFieldTitle = "Remove Field";

    /// The first row of the menu, which opens the drawing sheet.
    public const string DrawSignatureTitle = "Draw a Signature…";
    public const string SavedSignaturesHeader = "Saved signatures";

    /// The tooltip of a saved row, numbered from one, since the row itself shows only a thumbnail.
    public static string SavedSignatureTooltip(int index) =>
        "Use saved signature " + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// The menu's rows: the sheet, and, when drawings are saved, a separator, the label and
    /// one row per saved signature. The sheet is always first.
    public static IReadOnlyList<SignHereItem> Items(int savedCount)
    {
        // Drawing a new signature is always offered, even with nothing saved.
        var items = new List<SignHereItem>
        {
            new(SignHereItemKind.DrawSignature, DrawSignatureTitle, true),
        };
        // Zero or a negative count gives just the drawing row, with no separator or header.
        if (savedCount <= 0) return items;
        // The separator and header are disabled so they cannot be chosen.
        items.Add(new(SignHereItemKind.Separator, "", false));
        items.Add(new(SignHereItemKind.Header, SavedSignaturesHeader, false));
        // SavedIndex is zero-based. The tooltip numbers rows from one, so index 0 reads "signature
        // 1".
        for (var index = 0; index < savedCount; index++)
            items.Add(new(SignHereItemKind.SavedSignature, "", true, index, SavedSignatureTooltip(index)));
        return items;
    }

    /// The titles of the two-row menu offered on a field.
    public static IReadOnlyList<string> FieldMenuTitles { get; } = [SignHereTitle, RemoveFieldTitle];
}
