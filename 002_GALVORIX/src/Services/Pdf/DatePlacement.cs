using System.Globalization;
using System.Text;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using Galvorix.Core.Fonts;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Text and placement for the Date control. It places today's date as a numeric short
/// date in the given culture, left-aligned at the clicked point. If the lane is too
/// narrow to hold the date on one line, it widens leftward toward the page's left edge.
/// </summary>
public static class DatePlacement
{
    /// <summary>Title of the Date control.</summary>
    public const string Title = "Date";

    /// <summary>Status hint shown until the page is clicked.</summary>
    public const string Hint = "Click the page to place today's date";

    private const bool NewBoxWidthSet = false;

    /// <summary>
    /// <paramref name="date"/> formatted with the numeric form of
    /// <paramref name="culture"/>'s short-date pattern.
    /// </summary>
    public static string Text(DateTime date, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return date.ToString(
            NumericPattern(culture.DateTimeFormat.ShortDatePattern),
            culture);
    }

    /// <summary>
    /// <paramref name="shortDatePattern"/> with short day and month elements written as two
    /// digits and the year as four. Other elements, quoted literals and escaped characters are
    /// kept as they are. An empty pattern yields MM/dd/yyyy.
    /// </summary>
    public static string NumericPattern(string shortDatePattern)
    {
        if (string.IsNullOrEmpty(shortDatePattern))
        {
            return "MM/dd/yyyy";
        }

        var pattern = new StringBuilder(shortDatePattern.Length + 4);
        int i = 0;
        while (i < shortDatePattern.Length)
        {
            char c = shortDatePattern[i];
            if (c is '"' or '\'')
            {
                // Quoted literal: copied verbatim, delimiters included (an
                // unterminated one copies to the end).
                int close = shortDatePattern.IndexOf(c, i + 1);
                // An unterminated quote runs to the end of the pattern. The closing index becomes
                // the last character, so the append copies the rest and the loop ends.
                close = close < 0 ? shortDatePattern.Length - 1 : close;
                pattern.Append(shortDatePattern, i, close - i + 1);
                i = close + 1;
                continue;
            }

            // A trailing lone backslash fails this test and is copied by the run logic below.
            if (c == '\\' && i + 1 < shortDatePattern.Length)
            {
                pattern.Append(shortDatePattern, i, 2);
                i += 2;
                continue;
            }

            // A run is a block of repeated characters. For example "d.M.yyyy" reads as d, ., M, .,
            // yyyy and becomes "dd.MM.yyyy".
            int run = 1;
            while (i + run < shortDatePattern.Length && shortDatePattern[i + run] == c)
            {
                run++;
            }

            switch (c)
            {
                // Runs of three or more ("ddd", "MMMM") are day or month names and stay as they
                // are in the default branch.
                case 'd' when run <= 2:
                    pattern.Append("dd");
                    break;
                case 'M' when run <= 2:
                    pattern.Append("MM");
                    break;
                // Any run of y becomes four digits, so "yy" in "dd/MM/yy" gives "dd/MM/yyyy".
                case 'y':
                    pattern.Append("yyyy");
                    break;
                default:
                    pattern.Append(c, run);
                    break;
            }

            i += run;
        }

        return pattern.ToString();
    }

    /// <summary>
    /// The lane for <paramref name="text"/>. It starts as <see cref="TextLaneSpec.Plain"/>
    /// at the click. While the text lays out on more than one line, the left edge moves
    /// 2 points to the left, stopping at the page's left edge. The right edge stays where
    /// it was.
    /// </summary>
    public static TextLaneSpec Lanes(double clickX, double clickY, string text,
        TextFont font, RectD page)
    {
        ArgumentNullException.ThrowIfNull(font);

        TextLaneSpec lanes = TextLaneSpec.Plain(clickX, clickY, font, page);
        // Only the left edge moves, so the box grows leftward and its right side stays at the
        // click lane's end.
        double rightEdge = lanes.Lanes[0].EndX;
        double leftEdge = lanes.Lanes[0].StartX;
        // The loop stops at the page's left edge even if the text still wraps, so the result may
        // span several lines. Each pass redoes the full layout, costing one layout per 2 points of
        // widening.
        while (leftEdge > page.MinX
               && LaneTextLayout.Layout(text, font, lanes, page,
                   TextBoxAlignment.Left, widthSet: false)
                   .Count > 1)
        {
            // The clamp keeps the last step from going past page.MinX. For example, with the left
            // edge at MinX + 1, the next step lands on MinX and the loop ends.
            leftEdge = Math.Max(page.MinX, leftEdge - 2d);
            lanes = lanes.WithLanes(
            [
                new TextLane(leftEdge, rightEdge),
            ]);
        }

        return lanes;
    }

    /// <summary>
    /// Builds <paramref name="text"/> as a left-aligned placed text group at the clicked
    /// point, in the style's face and size.
    /// </summary>
    public static PlacedTextGroup Place(int pageIndex, double clickX, double clickY,
        string text, PlacedTextStyle style, RectD page, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // The date is measured with the same resolved face and size that the builder gets through
        // the style and catalog.
        var font = new TextFont(catalog.ResolveOrSystem(style.Face), style.Size);
        TextLaneSpec lanes = Lanes(clickX, clickY, text, font, page);
        return PlacedTextBuilder.Build(pageIndex, PlacedTextGroup.NewId(), text, style,
            lanes, page, catalog, TextBoxAlignment.Left, widthSet: false);
    }
}
