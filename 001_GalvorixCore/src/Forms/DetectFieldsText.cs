using System.Globalization;

namespace Galvorix.Core.Forms;

/// <summary>
/// What Detect Fields says, in one place each. The chip and its stat line say
/// the same thing, so a test can hold both.
/// </summary>
public static class DetectFieldsText
{
    /// <summary>The menu item, the window it opens, the preview chip and its
    /// hint line — one label, everywhere the feature stands on its own.</summary>
    public const string DetectFieldsTitle = "Detect Fields";

    /// <summary>What the Fields menu calls that same dialog once there is
    /// something in it to edit. One label per state, not one for the feature.</summary>
    public const string EditFieldsTitle = "Edit Fields";

    /// <summary>The wait, and the one sentence saying what goes on behind it.</summary>
    public const string LookingForBlanks = "Looking for blank lines…";

    /// <summary>Nothing new found in a document that already has detected fields.</summary>
    public const string NoNewStatus = "No new blank lines found.";

    /// <summary>The document already has a field on every blank line: one sentence
    /// with the button that reaches the thing it describes.</summary>
    public const string NoNewDialogTitle = "No new blank lines found";
    /// <summary>
    /// The button named here uses the same words as EditFieldsTitle.
    /// </summary>
    public const string NoNewDialogText =
        "Every blank line in this document already has a field. "
        + "Choose Edit Fields to move, resize or remove them.";
    public const string NoNewDialogEditFields = "Edit Fields";

    public const string NoneStatus = "No blank lines found to turn into fields.";

    /// <summary>Nothing found, stated once, in the same words the chip carries.</summary>
    public const string NoneDialogTitle = "No blank lines found";
    /// <summary>
    /// Shown when the document has no detected fields yet; NoNewDialogText covers the case where it
    /// has some.
    /// </summary>
    public const string NoneDialogText =
        "GALVORIX looked at every page and didn't find a blank line to turn into a field. "
        + "You can still type anywhere: choose Add text and click where an answer goes.";
    /// <summary>
    /// Shared by the dialogs that have no other action to offer.
    /// </summary>
    public const string OkButton = "OK";

    /// <param name="fields">How many fields were added.</param>
    /// <param name="pages">How many pages they sit on.</param>
    /// <returns>'Added 7 fields on 3 pages.' — the number added, not the total.</returns>
    public static string Added(int fields, int pages) =>
        $"Added {fields.ToString(CultureInfo.InvariantCulture)} field{(fields == 1 ? "" : "s")} " +
        $"on {pages.ToString(CultureInfo.InvariantCulture)} page{(pages == 1 ? "" : "s")}.";

    /// <summary>
    /// Called only when Auto-Detect found nothing new; whether the document
    /// already has detected fields decides which sentence.
    /// </summary>
    public static string NothingFoundStatus(bool documentAlreadyHasDetectedFields) =>
        documentAlreadyHasDetectedFields ? NoNewStatus : NoneStatus;
}
