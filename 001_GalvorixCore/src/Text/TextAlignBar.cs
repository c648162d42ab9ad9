namespace Galvorix.Core.Text;

/// <summary>The text property panel's horizontal alignment choices: one group name, the three button labels,
/// and the shortcuts Ctrl+L/E/R (Control only; with Shift or Alt nothing is bound).</summary>
public static class TextAlignBar
{
    /// <summary>The group name the shell addresses when applying an alignment.</summary>
    public const string GroupName = "Alignment";

    /// <summary>The segment for <paramref name="alignment"/>.</summary>
    public static Segment SegmentOf(TextBoxAlignment alignment) => Segments.First(s => s.Alignment == alignment);

    /// <summary>The alignment bound to <paramref name="key"/> under Control alone, <see langword="null"/> for
    /// anything else (Shift, Alt, no Control, or another key).</summary>
    public static TextBoxAlignment? ForShortcut(char key, bool control, bool alt, bool shift)
    {
        // Any Shift or Alt combination is rejected, so Ctrl+Shift+L and similar keys are left free
        // for other bindings.
        if (!control || alt || shift) return null;
        // The key is upper-cased so that an 'l' from a keypress matches the 'L' stored in the
        // segments.
        char upper = char.ToUpperInvariant(key);
        foreach (Segment seg in Segments)
            if (seg.Key == upper) return seg.Alignment;
        return null;
    }

    /// <summary>The three segments, in button order, each with the alignment it applies, its label, its tooltip
    /// (carrying the shortcut) and its shortcut letter.</summary>
    public static IReadOnlyList<Segment> Segments { get; } = new[]
    {
        new Segment(TextBoxAlignment.Left, "Align left", "Align left — Ctrl+L", 'L'),
        new Segment(TextBoxAlignment.Center, "Center", "Center — Ctrl+E", 'E'),
        new Segment(TextBoxAlignment.Right, "Align right", "Align right — Ctrl+R", 'R'),
    };

    /// <summary>One alignment segment: the mode it applies, its label/tooltip and the shortcut letter.</summary>
    public sealed record Segment(TextBoxAlignment Alignment, string Name, string Tooltip, char Key);
}
