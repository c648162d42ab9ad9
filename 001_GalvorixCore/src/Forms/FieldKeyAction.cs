namespace Galvorix.Core.Forms;

/// <summary>The answer a field gives a key event.</summary>
public enum FieldKeyAction
{
    /// <summary>
    /// The field removes the selected item in answer to the key.
    /// </summary>
    RemoveSelected, Beep, EndReview, Swallow, Default,
}
