namespace Galvorix.Core.Forms;

/// <summary>
/// One key press as the text fields receive it: its text and the modifiers it carries.
/// </summary>
public readonly record struct FieldKeyPress
{
    public string Text { get; init; }
    public bool Control { get; init; }
    public bool Command { get; init; }
    public bool Alt { get; init; }
    public bool Shift { get; init; }
    public bool AltGr { get; init; }

    /// <summary>
    /// A function key (F11, F1, Escape), which arrives with no text of its own; printable keys arrive with
    /// theirs. Flattened across hosts because AppKit and the WinForms KeyEventArgs do not agree on how a
    /// function key looks.
    /// </summary>
    public bool FunctionKey { get; init; }
}
