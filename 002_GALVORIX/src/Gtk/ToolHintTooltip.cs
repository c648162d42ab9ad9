namespace GALVORIX.Gtk;

// The hover tooltip for a label that may be drawn trimmed.
internal static class ToolHintTooltip
{
    // The full text as the hover tooltip, but only when the label was drawn trimmed.
    // null = no tooltip: no text was supplied, or the label fits (the tooltip would only repeat it).
    public static string? For(string? hint, bool drawnTrimmed) =>
        !drawnTrimmed || string.IsNullOrWhiteSpace(hint) ? null : hint;
}
