using System;

namespace GALVORIX.Tabs;

// The shape of the tab strip, separated from the window that draws it.
public static class DocumentTabLayout
{
    public const double MaximumTabWidth = 190;

    // Tabs narrow down to this and no further; past it the strip scrolls.
    public const double MinimumTabWidth = 128;
    public const double Spacing = 2;
    public const double NewTabButtonWidth = 28;

    // What a tab spends besides its own name — the padding at each end, the
    // close control, and the gap between them.
    public const double LeadingPadding = 10;
    public const double TrailingPadding = 2;
    public const double CloseSize = 20;
    public const double FaceSpacing = 6;
    public const double DotSize = 6;
    /// <summary>
    /// The chrome adds up to 10 + 2 + 20 + 6 = 38.
    /// </summary>
    public const double NameChrome = LeadingPadding + TrailingPadding + CloseSize + FaceSpacing;
    public const double Height = 26;

    // The part of the window's width kept for everything beside the strip.
    public const double ReservedForToolbar = 760;

    // Floor for the strip, whatever the window.
    public const double NarrowestLimit = 420;
    public const double WidestLimit = 1000;

    public const string NewTabTitle = "New Tab";
    public const string CloseTabTitle = "Close Tab";
    public const string UntitledTitle = "Untitled.pdf";
    public const string AppTitle = "GALVORIX";

    // What is left for a name once a tab is sized. Never negative. The
    // modified dot is in the accounts so that it takes its room from the
    // name.
    public static double NameWidth(double tabWidth, bool modified)
        => Math.Max(0, tabWidth - NameChrome - (modified ? DotSize + FaceSpacing : 0));

    // The most the tab strip can take at this window width.
    public static double Limit(double windowWidth)
        => Math.Min(Math.Max(windowWidth - ReservedForToolbar, NarrowestLimit), WidestLimit);

    // The width every tab is given: an equal, whole-pixel share of the room,
    // kept between the minimum and the maximum.
    public static double TabWidth(int count, double limit)
    {
        // With no tabs the widest tab is returned, so callers always get a usable width.
        if (count <= 0) return MaximumTabWidth;

        // Example: limit 420 with 3 tabs gives 420 - 28 - 6 = 386, so each tab gets floor(128.67)
        // = 128.
        var room = limit - NewTabButtonWidth - Spacing * count;
        // The share is floored to whole pixels. With 10 tabs at 420, the share of 37 is raised to
        // 128, and the strip scrolls.
        return Math.Min(MaximumTabWidth, Math.Max(MinimumTabWidth, Math.Floor(room / count)));
    }

    // What the tabs themselves take, separators in their own spacing.
    public static double TabsWidth(int count, double limit)
        => count <= 0 ? 0 : TabWidth(count, limit) * count + Spacing * (count - 1);

    // What the window is given for the strip: the tabs, then the button,
    // never more than the limit.
    public static double StripWidth(int count, double limit)
        => Math.Min(TabsWidth(count, limit) + Spacing + NewTabButtonWidth, limit);

    // The room the tabs get within the strip, once the button is taken out.
    public static double TabsRoom(int count, double limit)
        => Math.Max(0, StripWidth(count, limit) - Spacing - NewTabButtonWidth);

    /// <summary>
    /// True once the tabs, one gap and the button pass the limit. Example: 10 tabs at 128 take 1280
    /// + 18, plus 2 + 28, which is more than 420.
    /// </summary>
    public static bool Scrolls(int count, double limit)
        => TabsWidth(count, limit) + Spacing + NewTabButtonWidth > limit;

    // The offset needed to have the tab at this index fully on screen, with
    // the smallest move that manages it. Separators are measured in their own
    // spacing, so the figures here and the ones the strip draws agree to the
    // pixel.
    public static double ScrollOffsetShowing(int index, double tabWidth, double room, double current)
    {
        // A negative index leaves the offset where it is.
        if (index < 0) return current;

        // Example: index 2 at width 128 gives left 260 and right 388.
        var left = index * (tabWidth + Spacing);
        var right = left + tabWidth;

        if (left < current) return left;
        // Scrolls just far enough to bring the right edge to the end of the room, never below
        // zero.
        if (right > current + room) return Math.Max(0, right - room);

        return current;
    }

    public static string Title(string documentName, bool hasDocument)
        => hasDocument
            ? (string.IsNullOrWhiteSpace(documentName) ? UntitledTitle : documentName)
            : NewTabTitle;

    public static string WindowTitle(string documentName, bool hasDocument, bool hasUnsavedChanges)
    {
        if (!hasDocument) return AppTitle;

        var name = Title(documentName, true);
        // A leading asterisk marks unsaved changes in the window title.
        return hasUnsavedChanges ? $"*{name}" : name;
    }
}
