using Galvorix.Core.Geometry;

namespace Galvorix.Core.Pages;

/// <summary>
/// What toggling the sidebar asks for: whether it should be visible, and
/// whether the window should be widened to make room for it.
/// </summary>
public readonly record struct PagesSidebarToggle(bool Visible, bool MakeRoom);

/// <summary>
/// The sidebar's geometry, thresholds and copy in one place. The column is a
/// fixed width with no drag handle; everything inside it sizes itself from
/// that, so the width lives here rather than being threaded through the view.
/// </summary>
public static class PagesSidebarLayout
{
    /// <summary>The column's width in points, fixed.</summary>
    public const double Width = 200;

    /// <summary>One CSS pixel, for the hairlines either side of the centres.</summary>
    public const double HairlineWidth = 1;

    /// <summary>
    /// The narrowest the document column may become while the sidebar is open.
    /// </summary>
    public const double DocumentMinWidth = 720;

    /// <summary>
    /// The narrowest the window may be while the sidebar is open, and so the
    /// point below which the sidebar stops showing and its button greys out:
    /// the sidebar, the hairline between it and the document, and the floor.
    /// A window at exactly this width still shows it.
    /// </summary>
    public const double WindowMinWidthWithSidebar = Width + HairlineWidth + DocumentMinWidth;

    /// <summary>
    /// Header metrics in points; the title and the page count share one row spaced by these.
    /// </summary>
    public const double HeaderPadding = 10;
    public const double HeaderSpacing = 8;
    public const double TitleFontSize = 13;
    public const double CountFontSize = 11;

    /// <summary>
    /// The action bar's height and the rounding of its fill.
    /// </summary>
    public const double ActionBarHeight = 28;
    public const double ActionBarCornerRadius = 8;

    /// <summary>Each action's hairline against the bar's fill.</summary>
    public const double GroupHairlineHeight = 16;

    /// <summary>
    /// Glyph size and resting opacity for the bar's commands.
    /// </summary>
    public const double ActionGlyphSize = 13;
    public const double ActionGlyphOpacity = 0.85;

    /// <summary>A command with nothing to act on keeps its place at this weight.</summary>
    public const double ActionGlyphOpacityGreyed = 0.3;

    /// <summary>Spaces the column's first and last cells from its ends.</summary>
    public const double ColumnVerticalPadding = 6;

    /// <summary>
    /// Space above and below each thumbnail cell inside the column.
    /// </summary>
    public const double CellVerticalPadding = 5;

    /// <summary>The same five points in the template's horizontal pitch.</summary>
    public const double CellSpacing = 5;

    /// <summary>
    /// The space between a thumbnail slot and its ring. Drawn here rather than
    /// left to the template: inside the cell the slot is centred, so padding
    /// would flex the slot's gap and no fixed frame could measure it.
    /// </summary>
    public const double RingGap = 4;

    /// <summary>2.5pt, the focus ring's width.</summary>
    public const double CurrentRingWidth = 2.5;

    /// <summary>
    /// The hover ring is thinner and faint so it never reads as the current page's ring.
    /// </summary>
    public const double HoverRingWidth = 1.5;
    public const double HoverRingOpacity = 0.22;
    public const double RingCornerRadius = 5;

    /// <summary>
    /// Page number badge metrics; the padding wraps the number text.
    /// </summary>
    public const double NumberFontSize = 11;
    public const double BadgeHorizontalPadding = 7;
    public const double BadgeVerticalPadding = 2;

    /// <summary>The current page's badge, the same yellow as its ring.</summary>
    public const string BadgeFill = "#FFD60A";

    /// <summary>
    /// Page shadows, measured in document points against each page's own size
    /// so a letter and an A5 sheet carry the same soft card.
    /// </summary>
    public const double ShadowOffsetY = 1;

    /// <summary>
    /// Blur radius and opacity of the page shadow, in the same document points as the offset.
    /// </summary>
    public const double ShadowRadius = 2;
    public const double ShadowOpacity = 0.18;

    /// <summary>
    /// User-facing copy, unlocalized.
    /// </summary>
    public const string Title = "Pages";
    public const string NoPagesText = "No pages";

    /// <summary>The list as one widget, read once ahead of its thumbnails.</summary>
    public const string AccessibleName = "Pages";

    /// <summary>The accessible value the current page's thumbnail carries.</summary>
    public const string CurrentPageValue = "Current page";

    /// <summary>The sidebar's automation identifier, shared by the views.</summary>
    public const string SidebarAutomationId = "pages.sidebar";

    /// <summary>
    /// The header's automation identifier.
    /// </summary>
    public const string HeaderAutomationId = "pages.header";

    /// <summary>The toggle's identifier, the same in both states.</summary>
    public const string ToggleAutomationId = "pages.sidebar.toggle";

    /// <summary>The whole frame a thumbnail occupies, in points.</summary>
    public static SizeD CellFrame(SizeD slot)
    {
        // The slot plus the ring gap on both sides plus 2pt of ring on each side. A 116 by 150
        // slot gives 128 by 162.
        return new SizeD(
            slot.Width + 2 * RingGap + 4,
            slot.Height + 2 * RingGap + 4);
    }

    /// <summary>
    /// Whether a window that wide leaves room for the column; an unmeasured
    /// window (zero or less) counts as fitting. The floor is inclusive.
    /// </summary>
    public static bool Fits(double windowWidth)
    {
        // A width of exactly 921 (200 + 1 + 720) fits; 920.9 does not.
        return windowWidth <= 0 || windowWidth >= WindowMinWidthWithSidebar;
    }

    /// <summary>
    /// Whether the sidebar is in view for these inputs: the preference, the
    /// document, and a window that fits. Hiding the document hides its
    /// companion with no stored state to lose.
    /// </summary>
    public static bool IsShown(bool visible, bool hasDocument, double windowWidth)
    {
        // All three must hold, so a missing document or a narrow window hides the sidebar without
        // touching the stored preference.
        return visible && hasDocument && Fits(windowWidth);
    }

    /// <summary>
    /// What toggling asks for. A sidebar in view is hidden and needs no room;
    /// otherwise, including a sidebar that is on but too wide for the window,
    /// it is shown and asks for room.
    /// </summary>
    public static PagesSidebarToggle Toggle(bool visible, double windowWidth)
    {
        // A sidebar that is on but does not fit counts as hidden, so toggling it shows it and asks
        // for room instead of switching it off.
        return visible && Fits(windowWidth)
            ? new PagesSidebarToggle(false, false)
            : new PagesSidebarToggle(true, true);
    }

    /// <summary>
    /// The window's frame widened so its content reaches the width the sidebar
    /// needs, kept inside the screen, or <c>null</c> when it is already wide
    /// enough. A window too wide for the screen spans it.
    /// </summary>
    public static RectD? WindowWidening(RectD window, double contentWidth, RectD? screen)
    {
        // How far the content falls short of 921. Content at 800 gives 121.
        double extra = (WindowMinWidthWithSidebar - contentWidth);
        // Written as a negated comparison so a NaN shortfall also returns null; shortfalls of half
        // a point or less are treated as already wide enough.
        if (!(extra > 0.5))
        {
            return null;
        }

        // The frame grows by the content's shortfall, keeping its left edge where it was.
        RectD widened = window with { Width = window.Width + extra };
        // Without a screen, or with one of zero or negative width, the widened frame is returned
        // unclamped.
        if (screen is not { Width: > 0 } area)
        {
            return widened;
        }

        // Never wider than the screen, so the window spans it at most.
        widened = widened with { Width = Math.Min(widened.Width, area.Width) };
        // Shift left so the right edge stays on screen.
        if (widened.MaxX > area.MaxX)
        {
            widened = widened with { X = area.MaxX - widened.Width };
        }
        // Checked after the right-edge shift so the left edge wins when both cannot hold.
        if (widened.MinX < area.MinX)
        {
            widened = widened with { X = area.MinX };
        }
        return widened;
    }

    /// <summary>
    /// The document's page count as the count label reads it: "1 page" or
    /// "N pages".
    /// </summary>
    public static string CountText(int pageCount)
    {
        // Zero and negative counts take the plural, as in "0 pages".
        return pageCount != 1
            ? pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pages"
            : "1 page";
    }

    /// <summary>
    /// The accessible label for page <paramref name="index"/>, zero-based,
    /// read as "Page N".
    /// </summary>
    public static string ThumbnailLabel(int index)
    {
        // Invariant digits keep the label the same on every locale.
        return "Page " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The thumbnail's page number, 1-based and unlocalized.
    /// </summary>
    public static string ThumbnailNumber(int index)
    {
        return (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The toggle's tooltip, naming its shortcut <paramref name="key"/>.
    /// </summary>
    public static string ToggleHelp(bool shown, string key)
    {
        // The key is passed through as given, wrapped in parentheses.
        return (shown ? "Hide the pages sidebar" : "Show the pages sidebar") + " (" + key + ")";
    }

    /// <summary>The toggle's accessible name for the current state.</summary>
    public static string ToggleAccessibleName(bool shown)
    {
        return shown ? "Hide pages sidebar" : "Show pages sidebar";
    }

    /// <summary>The View menu entry's title for the current state.</summary>
    public static string ToggleMenuTitle(bool shown)
    {
        return shown ? "Hide Pages Sidebar" : "Show Pages Sidebar";
    }

    /// <summary>Page <paramref name="index"/>'s automation identifier.</summary>
    public static string ThumbnailAutomationId(int index)
    {
        // Numbered from 1, matching the visible page number, so index 0 becomes
        // "pages.thumbnail.1".
        return "pages.thumbnail." + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
