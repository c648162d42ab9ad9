/*
 * Draws each toolbar icon as vector shapes on a 24-unit grid and rasterizes it with SkiaSharp into
 * a transparent square image, optionally encoded as PNG. RenderPng wraps Render, which parses the
 * ink colour through TryParseInk, scales the canvas from the grid to the requested pixel size,
 * builds a stroke, a fill and an erase paint, and hands them to Draw. Draw picks the shapes for
 * one glyph and can change the shared stroke paint's width, restoring it before the next part of
 * the same glyph that needs the default width. Small helpers build SVG paths, magnifiers, stars
 * and enlarged rounded rectangles.
 */
namespace GALVORIX.Services;

using SkiaSharp;

/// <summary>
/// Single-source renderer for the editor's flat toolbar glyph vocabulary. One path
/// set per glyph, rasterized with Skia into a premultiplied RGBA surface.
/// Specs are stroke-first (1.6 px strokes, round caps/joins) with small fill
/// specks; overlapped parts (page stacks, print tray, field pen, page insert badge)
/// are carved out with an erase paint using <see cref="SKBlendMode.Clear"/>:
/// subtraction is a blend, never a third ink colour.
/// </summary>
public static class ToolbarGlyphs
{
    /// <summary>Source grid: 24 px.</summary>
    private const float Grid = 24f;
    /// <summary>
    /// Default stroke width in grid units; it scales with the canvas, so at 36 px (scale 1.5) it
    /// becomes 2.4 device pixels.
    /// </summary>
    private const float Stroke = 1.6f;

    /// <summary>
    /// The host entry point: parse the host ink (<c>#rrggbb</c>
    /// or <c>rgba(r,g,b,a)</c>), render at
    /// <paramref name="pixelSize"/> dipped to the physical slot, and return PNG
    /// bytes, or <c>null</c> for an unparsable ink.
    /// </summary>
    public static byte[]? RenderPng(
        ToolbarGlyph glyph,
        string inkHex,
        int pixelSize)
    {
        // Render returns null for a non-positive size, an unparsable ink or a surface that cannot
        // be created, and all three reach the same null result here.
        using var image = Render(glyph, inkHex, pixelSize);
        if (image is null)
        {
            return null;
        }
        // Encoding can fail, so the null-conditional keeps a failed encode as a null return
        // instead of throwing.
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        return data?.ToArray();
    }

    /// <summary>
    /// Render one glyph into a transparent square texture. <paramref name="pixelSize"/>
    /// is the slot dipped to the physical pixel (e.g. 23 ux @ 150 % → 35).
    /// </summary>
    public static SKImage? Render(
        ToolbarGlyph glyph,
        string inkHex,
        int pixelSize)
    {
        // Checked before allocating a surface, so a zero or negative size never reaches
        // SKImageInfo.
        if (pixelSize <= 0 || !TryParseInk(inkHex, out var color))
        {
            return null;
        }
        var surfaceInfo = new SKImageInfo(
            pixelSize,
            pixelSize,
            SKColorType.Rgba8888,
            SKAlphaType.Premul);
        // SKSurface.Create can return null, for example when the raster allocation fails, so that
        // case yields null instead of a null dereference.
        using var surface = SKSurface.Create(surfaceInfo);
        if (surface is null)
        {
            return null;
        }
        var canvas = surface.Canvas;
        // Starts from fully transparent pixels, so anything not inked and every erased area stays
        // see-through in the output.
        canvas.Clear(SKColors.Transparent);
        // Maps the 24-unit design grid onto the square: 35 px gives a factor of about 1.458, so
        // the grid point (12, 12) lands near (17.5, 17.5).
        canvas.Scale(pixelSize / Grid);

        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = color
        };
        using var fill = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = color
        };
        // No colour is set because SKBlendMode.Clear zeroes the destination pixels under the shape
        // whatever the paint colour is; this is how overlaps are cut out.
        using var erase = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            BlendMode = SKBlendMode.Clear
        };
        // A glyph value with no case in Draw's switch draws nothing, leaving a transparent image.
        Draw(canvas, glyph, stroke, fill, erase);
        // The snapshot is taken before the using scope disposes the surface and paints at method
        // exit.
        return surface.Snapshot();
    }

    /// <summary>
    /// Parse the host ink: either <c>#rrggbb</c> or <c>rgba(r,g,b,a)</c> —
    /// Skia's color string parser accepts only #RRGGBB/#AARRGGBB/named colours,
    /// so <c>rgba(...)</c> is handled here.
    /// </summary>
    internal static bool TryParseInk(
        string? text,
        out SKColor color)
    {
        // Black is only a placeholder for the out parameter; every false return leaves it in place
        // and callers should ignore it.
        color = SKColors.Black;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var trimmed = text.Trim();
        // The prefix test ignores case, so "RGBA(" is accepted, but the closing parenthesis must
        // be the last non-blank character.
        if (trimmed.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase) &&
            trimmed.EndsWith(')'))
        {
            // Slices off "rgba(" and ")": "rgba(10, 20, 30, 0.5)" gives the parts "10", " 20", "
            // 30" and " 0.5", which are trimmed below.
            var parts = trimmed[5..^1].Split(',');
            // Exactly four components are required; "rgba(1,2,3)" or a fifth value fails here.
            if (parts.Length != 4)
            {
                return false;
            }
            // The channels must each fit a byte (0–255), so 256 or a negative value fails; alpha
            // is parsed with the invariant culture so "0.5" works under any locale.
            if (!byte.TryParse(
                    parts[0].Trim(), out var r) ||
                !byte.TryParse(
                    parts[1].Trim(), out var g) ||
                !byte.TryParse(
                    parts[2].Trim(), out var b) ||
                !double.TryParse(
                    parts[3].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var a))
            {
                return false;
            }
            // Alpha is clamped to 0–1 and scaled to a byte: 0.5 gives 127.5, which Math.Round's
            // default to-even rounding turns into 128; 2.0 clamps to 1 and gives 255.
            color = new SKColor(
                r,
                g,
                b,
                (byte)Math.Round(
                    Math.Clamp(a, 0d, 1d) * 255d));
            return true;
        }
        // Anything that is not rgba(...) falls through to Skia's own parser, which also sets color
        // and reports success or failure.
        return SKColor.TryParse(trimmed, out color);
    }

    /// <summary>
    /// A string Skia cannot parse becomes an empty path, so that glyph part draws nothing instead
    /// of throwing.
    /// </summary>
    private static SKPath Svg(string data) =>
        SKPath.ParseSvgPathData(data) ?? new SKPath();

    private static void Line(
        SKCanvas c,
        SKPaint p,
        float x0,
        float y0,
        float x1,
        float y1) => c.DrawLine(x0, y0, x1, y1, p);

    /// <summary>
    /// s is the shared default stroke paint, f the solid fill in the same colour and erase the
    /// Clear-blend paint. Where a case changes s.StrokeWidth it saves and restores it, so the
    /// remaining parts of that glyph and the Magnifier helper, which reads the width, see 1.6.
    /// </summary>
    private static void Draw(
        SKCanvas c,
        ToolbarGlyph glyph,
        SKPaint s,
        SKPaint f,
        SKPaint erase)
    {
        switch (glyph)
        {
            case ToolbarGlyph.Back:
                using (var p = Svg("M14.5 5 L7.5 12 L14.5 19"))
                {
                    var w = s.StrokeWidth;
                    // The back chevron is drawn heavier than the default 1.6 and the width is put
                    // back straight after.
                    s.StrokeWidth = 2f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                break;
            case ToolbarGlyph.Star:
                // Same star as ShapeStar: outer radius 9.6 and inner 4.2, centred slightly below
                // the grid centre at y 12.6.
                using (var p = StarPath(12f, 12.6f, 9.6f, 4.2f))
                {
                    c.DrawPath(p, s);
                }
                break;
            case ToolbarGlyph.Signature:
                // Starts with a small "x" mark, then a looping signature curve, then the baseline
                // "M3 20 H21" that spans the full drawing width.
                using (var p = Svg(
                    "M3 13.5 L6.5 17 M6.5 13.5 L3 17 " +
                    "M8.5 16 C10 12.5 11.5 6.5 13 4.8 C14.4 3.2 15.6 5 14.3 8.8 " +
                    "C13.2 12 11.6 15.6 12.3 16.6 C13 17.6 14.5 13.2 15.6 12.2 " +
                    "C16.5 11.4 16.7 14 17.3 15.2 C17.9 16.3 19.2 14.6 21 13.4 M3 20 H21"))
                {
                    var w = s.StrokeWidth;
                    s.StrokeWidth = 1.45f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                break;
            case ToolbarGlyph.Pages:
                // Back page spans x 8.5–19.5 and y 2.8–17; the front page is the same size shifted
                // 4 left and about 4.2 down.
                var back = new SKRoundRect(SKRect.Create(8.5f, 2.8f, 11f, 14.2f), 2f);
                c.DrawRoundRect(back, s);
                var front = new SKRoundRect(
                    SKRect.Create(4.5f, 7f, 11f, 14.2f), 2f);
                // The front card grown by 1.4 (x 3.1–16.9, y 5.6–22.6, radius 3.4) is cleared
                // before the front card is stroked, removing the back card's outline underneath
                // plus a visible gap; swapping the two draws would erase the front card instead.
                c.DrawRoundRect(Inflate(front, 1.4f), erase);
                c.DrawRoundRect(front, s);
                break;
            case ToolbarGlyph.Find:
                // Plain magnifier: lens at (10.4, 10.4) radius 6.3 with the handle running to
                // (20.2, 20.2); ZoomIn and ZoomOut reuse the same geometry.
                Magnifier(c, s, 10.4f, 10.4f, 6.3f, 20.2f);
                break;
            case ToolbarGlyph.Print:
                // The paper sheet sticking out of the top of the printer body.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(6.8f, 3.2f, 10.4f, 5.6f), 1f), s);
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(2.8f, 8.8f, 18.4f, 8.6f), 2.2f), s);
                var tray = new SKRoundRect(
                    SKRect.Create(6.8f, 13.6f, 10.4f, 7.4f), 1f);
                // The grown tray clears a 1.2-unit band of the body outline where the tray crosses
                // it, so the tray reads as sitting in front of the body.
                c.DrawRoundRect(Inflate(tray, 1.2f), erase);
                c.DrawRoundRect(tray, s);
                // Indicator dot on the body's right side, drawn with the fill paint.
                c.DrawCircle(17.3f, 11.8f, 1.05f, f);
                break;
            case ToolbarGlyph.Share:
                // Open-topped tray: the path runs round the bottom and stops at x 8.6 and 15.4,
                // leaving a gap at the top for the vertical line.
                using (var p = Svg("M8.6 9.6 H6.8 A1.8 1.8 0 0 0 5 11.4 V19.4 A1.8 1.8 0 0 0 6.8 21.2 H17.2 A1.8 1.8 0 0 0 19 19.4 V11.4 A1.8 1.8 0 0 0 17.2 9.6 H15.4")) c.DrawPath(p, s);
                Line(c, s, 12f, 2.8f, 12f, 14.6f);
                // Arrowhead at the top of the line pointing up; Save below uses the same tray and
                // line but points the head down.
                using (var p = Svg("M8.4 6.4 L12 2.8 L15.6 6.4")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.MakeSearchable:
                // Page outline with a folded corner that stops at y 10.4 on the right and x 12.2
                // at the bottom, leaving the lower right corner open for the small magnifier.
                using (var p = Svg(
                    "M12.2 21 H6.6 A1.6 1.6 0 0 1 5 19.4 V4.6 A1.6 1.6 0 0 1 6.6 3 H13.2 " +
                    "L18.2 8 V10.4"))
                {
                    c.DrawPath(p, s);
                }
                // The dog-ear fold inside the cut corner.
                using (var p = Svg("M13 3.2 V8.2 H18")) { c.DrawPath(p, s); }
                Line(c, s, 8f, 11f, 13f, 11f);
                Line(c, s, 8f, 14.2f, 10.6f, 14.2f);
                // Small magnifier of radius 3.1 in the open corner, with its handle reaching
                // (20.8, 20.8).
                Magnifier(c, s, 15.4f, 15.6f, 3.1f, 20.8f);
                break;
            case ToolbarGlyph.Stop:
                c.DrawCircle(12f, 12f, 9f, s);
                // Solid rounded square centred in the ring: 8.4 + 7.2 / 2 = 12.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(8.4f, 8.4f, 7.2f, 7.2f), 1.4f), f);
                break;
            case ToolbarGlyph.DetectFields:
                // Field box across the middle with two filled dots standing for placeholder
                // content.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(2.6f, 7f, 18.8f, 10f), 2f), s);
                c.DrawCircle(6.6f, 12f, 1.05f, f);
                c.DrawCircle(10f, 12f, 1.05f, f);
                // Pencil outline over the box's lower right corner.
                using (var p = Svg(
                    "M14.2 17.8 L20.4 11.6 L22.4 13.6 L16.2 19.8 L13.6 20.4 Z"))
                using (var doc = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 3.4f,
                    StrokeJoin = SKStrokeJoin.Round,
                    BlendMode = SKBlendMode.Clear
                })
                {
                    // First the Clear stroke 3.4 wide cuts a 1.7-unit band along the pencil's
                    // outline, then the erase fill clears its inside, and only then is the outline
                    // stroked; what remains is a gap of about 0.9 units between the pencil and the
                    // box.
                    c.DrawPath(p, doc);
                    c.DrawPath(p, erase);
                    c.DrawPath(p, s);
                }
                break;
            case ToolbarGlyph.Save:
                using (var p = Svg("M8.6 9.6 H6.8 A1.8 1.8 0 0 0 5 11.4 V19.4 A1.8 1.8 0 0 0 6.8 21.2 H17.2 A1.8 1.8 0 0 0 19 19.4 V11.4 A1.8 1.8 0 0 0 17.2 9.6 H15.4")) c.DrawPath(p, s);
                Line(c, s, 12f, 2.8f, 12f, 14.6f);
                using (var p = Svg("M8.4 11 L12 14.6 L15.6 11")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.Send:
                // Paper plane as one closed outline; the line below from the nose to (10.2, 13.8)
                // marks its fold.
                using (var p = Svg("M21 3 L3.2 10.4 L10.2 13.8 L13.6 20.8 Z")) c.DrawPath(p, s);
                Line(c, s, 21f, 3f, 10.2f, 13.8f);
                break;
            case ToolbarGlyph.History:
                using (var p = new SKPath())
                {
                    // Skia arc angles are in degrees clockwise from the positive x axis (y points
                    // down); starting at 200° and sweeping 290° ends at 130°, leaving a gap on the
                    // left for the arrowhead.
                    p.AddArc(SKRect.Create(4f, 3.8f, 16.4f, 16.4f), 200f, 290f);
                    c.DrawPath(p, s);
                }
                // Arrowhead at the open end of the arc on the left.
                using (var p = Svg("M2.8 7.2 L4.6 10.6 L8 8.8")) c.DrawPath(p, s);
                // Clock hands from the centre: up to 12 o'clock, then down and to the right.
                using (var p = Svg("M12.2 8 V12.2 L15 14")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.More:
                // Three dots 6.4 units apart, centred on x 12.
                c.DrawCircle(5.6f, 12f, 1.75f, f);
                c.DrawCircle(12f, 12f, 1.75f, f);
                c.DrawCircle(18.4f, 12f, 1.75f, f);
                break;
            case ToolbarGlyph.Settings:
                c.DrawCircle(12f, 12f, 6.4f, s);
                c.DrawCircle(12f, 12f, 2.5f, s);
                // A separate butt-capped paint so the teeth end flat at both radii instead of
                // rounding; it copies the fill colour.
                using (var ray = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 2.9f,
                    StrokeCap = SKStrokeCap.Butt,
                    Color = f.Color
                })
                {
                    // Eight teeth at 45° steps from radius 6.8 to 9.6; i = 1 gives an angle of π/4
                    // and a start point near (16.81, 16.81). The ring's 1.6 stroke reaches radius
                    // 7.2, so the teeth overlap its outer edge.
                    for (var i = 0; i < 8; i++)
                    {
                        var angle = i * Math.PI / 4d;
                        var x0 = 12f + (float)(Math.Cos(angle) * 6.8);
                        var y0 = 12f + (float)(Math.Sin(angle) * 6.8);
                        var x1 = 12f + (float)(Math.Cos(angle) * 9.6);
                        var y1 = 12f + (float)(Math.Sin(angle) * 9.6);
                        c.DrawLine(x0, y0, x1, y1, ray);
                    }
                }
                break;
            case ToolbarGlyph.Select:
                // Mouse pointer as one closed outline.
                using (var p = Svg("M6.2 2.8 L6.2 18.6 L10.1 14.9 L12.8 21 L15.5 19.8 L12.9 13.8 L18.2 13.6 Z")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.Highlight:
                // Marker body as a tilted square, then its tip below, then a band line across the
                // body.
                using (var p = Svg("M14.2 3.2 L20.8 9.8 L12.4 18.2 L5.8 11.6 Z")) c.DrawPath(p, s);
                using (var p = Svg("M5.8 11.6 L3.6 17.4 L6.6 20.4 L12.4 18.2")) c.DrawPath(p, s);
                Line(c, s, 9.4f, 8.4f, 16f, 15f);
                break;
            case ToolbarGlyph.Draw:
                using (var p = Svg(
                    "M3.4 16.4 C5.6 9 8.4 5.4 10.2 7.6 C12 9.8 7.8 16.4 " +
                    "10.6 17.6 C13.4 18.8 14.6 9.6 17 10.4 C19.2 11.2 17.4 16.6 20.8 16"))
                {
                    var w = s.StrokeWidth;
                    // The drawing squiggle is drawn at 1.8 units and the width is restored
                    // afterwards.
                    s.StrokeWidth = 1.8f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                break;
            case ToolbarGlyph.Note:
                // Speech bubble with rounded corners whose tail drops to (6.6, 20.6) on the lower
                // left.
                using (var p = Svg(
                    "M6.4 3.8 H17.6 A3.4 3.4 0 0 1 21 7.2 V13.6 A3.4 3.4 0 0 1 17.6 17 " +
                    "H11 L6.6 20.6 V17 H6.4 A3.4 3.4 0 0 1 3 13.6 V7.2 A3.4 3.4 0 0 1 6.4 3.8 Z"))
                {
                    c.DrawPath(p, s);
                    // Two text lines inside the bubble, the second one shorter.
                    Line(c, s, 7.2f, 8.6f, 16.8f, 8.6f);
                    Line(c, s, 7.2f, 12.2f, 13.6f, 12.2f);
                }
                break;
            case ToolbarGlyph.AddText:
                using (var p = Svg("M2.8 19 L8.4 5 L14 19 M4.9 14.2 H11.9"))
                {
                    var w = s.StrokeWidth;
                    s.StrokeWidth = 1.8f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                    // The lowercase "a": a circle plus its stem at x 20.7, drawn after the width
                    // has gone back to the default 1.6.
                    c.DrawCircle(17.8f, 15.9f, 2.9f, s);
                    Line(c, s, 20.7f, 12.6f, 20.7f, 19f);
                }
                break;
            case ToolbarGlyph.Image:
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(2.8f, 4.8f, 18.4f, 14.4f), 2.6f), s);
                using (var p = Svg("M5.2 17.2 L9.6 12.4 L13.2 16 L15.4 13.8 L18.8 17.2"))
                {
                    c.DrawPath(p, s);
                    // Sun dot of the picture, with its radius set to the Stroke constant.
                    c.DrawCircle(15.9f, 9f, Stroke, f);
                }
                break;
            case ToolbarGlyph.Shapes:
                // Circle in front at the lower left.
                c.DrawCircle(8.8f, 15.2f, 5.8f, s);
                var behind = new SKRoundRect(
                    SKRect.Create(10f, 3f, 11f, 11f), Stroke);
                // The rounded square is grown by 1.3 and cleared over the circle, so the square,
                // drawn last, cuts into the circle's outline instead of crossing it.
                c.DrawRoundRect(Inflate(behind, 1.3f), erase);
                c.DrawRoundRect(behind, s);
                break;
            case ToolbarGlyph.EditText:
                // Letter "A" at 1.8 units, then a text cursor whose top and bottom curl into
                // serifs.
                using (var p = Svg("M2.8 19 L7.6 6 L12.4 19 M4.6 14.4 H10.6"))
                {
                    var w = s.StrokeWidth;
                    s.StrokeWidth = 1.8f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                using (var p = Svg(
                    "M17.4 5 V19 M15 4.4 C16.2 4.4 17.4 5 17.4 5 C17.4 5 18.6 4.4 19.8 4.4 " +
                    "M15 19.6 C16.2 19.6 17.4 19 17.4 19 C17.4 19 18.6 19.6 19.8 19.6"))
                {
                    c.DrawPath(p, s);
                }
                break;
            case ToolbarGlyph.Undo:
                // Arrowhead pointing left, then a line that turns through a half circle of radius
                // 5 and comes back left to x 10.8.
                using (var p = Svg("M8.8 13.8 L4.4 9.4 L8.8 5 M4.4 9.4 H14.6 A5 5 0 0 1 14.6 19.4 H10.8"))
                {
                    var w = s.StrokeWidth;
                    s.StrokeWidth = 1.8f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                break;
            case ToolbarGlyph.Redo:
                // Mirror image of Undo: the same path with x reflected around 12 (for example 8.8
                // becomes 15.2).
                using (var p = Svg("M15.2 13.8 L19.6 9.4 L15.2 5 M19.6 9.4 H9.4 A5 5 0 0 0 9.4 19.4 H13.2"))
                {
                    var w = s.StrokeWidth;
                    s.StrokeWidth = 1.8f;
                    c.DrawPath(p, s);
                    s.StrokeWidth = w;
                }
                break;
            case ToolbarGlyph.ZoomOut:
                Magnifier(c, s, 10.4f, 10.4f, 6.3f, 20.2f);
                // Minus sign across the lens centre, 2.8 units to each side.
                Line(c, s, 7.6f, 10.4f, 13.2f, 10.4f);
                break;
            case ToolbarGlyph.ZoomIn:
                Magnifier(c, s, 10.4f, 10.4f, 6.3f, 20.2f);
                Line(c, s, 7.6f, 10.4f, 13.2f, 10.4f);
                Line(c, s, 10.4f, 7.6f, 10.4f, 13.2f);
                break;
            case ToolbarGlyph.Fit:
                // Diagonal with two corner brackets at opposite ends.
                Line(c, s, 5f, 5f, 19f, 19f);
                using (var p = Svg("M5 11 V5 H11 M13 19 H19 V13")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.Moon:
                using (var moon = new SKPath())
                using (var notch = new SKPath())
                {
                    // Both circles run clockwise so the path Difference removes the overlapping
                    // disc and leaves a crescent.
                    moon.AddCircle(11.4f, 12.6f, 8.6f,
                        SKPathDirection.Clockwise);
                    notch.AddCircle(16.4f, 8.2f, 7.2f,
                        SKPathDirection.Clockwise);
                    // SKPath.Op returns null when the operation fails; in that case the moon is
                    // skipped and the image stays empty.
                    using var carved = moon.Op(notch, SKPathOp.Difference);
                    if (carved is not null)
                    {
                        c.DrawPath(carved, f);
                    }
                }
                break;
            case ToolbarGlyph.Sun:
                // Sun: a filled disc, then eight rays drawn at 1.9 units with the width restored
                // after the loop.
                c.DrawCircle(12f, 12f, 4.3f, f);
                var savedStrokeWidth = s.StrokeWidth;
                s.StrokeWidth = 1.9f;
                for (var i = 0; i < 8; i++)
                {
                    // Rays at 45° steps from radius 6.9 to 9.4; i = 0 draws from (18.9, 12) to
                    // (21.4, 12).
                    var angle = i * Math.PI / 4d;
                    c.DrawLine(
                        12f + (float)(Math.Cos(angle) * 6.9),
                        12f + (float)(Math.Sin(angle) * 6.9),
                        12f + (float)(Math.Cos(angle) * 9.4),
                        12f + (float)(Math.Sin(angle) * 9.4),
                        s);
                }
                s.StrokeWidth = savedStrokeWidth;
                break;
            case ToolbarGlyph.Crop:
                // Two L-shaped brackets that cross, forming a crop frame.
                using (var p = Svg("M6.5 2.5 V17.5 H21.5"))
                using (var p2 = Svg("M2.5 6.5 H17.5 V21.5"))
                {
                    c.DrawPath(p, s);
                    c.DrawPath(p2, s);
                }
                break;
            case ToolbarGlyph.ResetCrop:
                using (var p = new SKPath())
                {
                    // Smaller version of History's arc (same 200°/290° sweep), with an arrowhead
                    // at the gap and no clock hands.
                    p.AddArc(SKRect.Create(4.5f, 4.5f, 15f, 15f), 200f, 290f);
                    c.DrawPath(p, s);
                }
                using (var p = Svg("M3.4 5.6 L4.9 10.2 L9.4 8.7")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.Trash:
                // Lid line with its handle, then the bin body, then two slats.
                using (var p = Svg("M4 6.5 H20 M9.5 6.5 V4.2 H14.5 V6.5"))
                {
                    c.DrawPath(p, s);
                }
                using (var p = Svg("M6.2 6.8 L7.3 20.2 H16.7 L17.8 6.8")) c.DrawPath(p, s);
                using (var p = Svg("M10.2 10 V17 M13.8 10 V17")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.ShapeLine:
                Line(c, s, 5f, 19f, 19f, 5f);
                break;
            case ToolbarGlyph.ShapeArrow:
                Line(c, s, 5.5f, 18.5f, 18f, 6f);
                // Arrowhead made of two lines meeting at the line's upper right end.
                using (var p = Svg("M9.4 6 H18 V14.6")) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.ShapeRectangle:
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(2.8f, 6.4f, 18.4f, 11.2f), 2.2f), s);
                break;
            case ToolbarGlyph.ShapeSquare:
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(4.4f, 4.4f, 15.2f, 15.2f), 2.6f), s);
                break;
            case ToolbarGlyph.ShapeCircle:
                c.DrawCircle(12f, 12f, 8.2f, s);
                break;
            case ToolbarGlyph.ShapeOval:
                c.DrawOval(SKRect.Create(2.8f, 6.4f, 18.4f, 11.2f), s);
                break;
            case ToolbarGlyph.ShapeStar:
                using (var p = StarPath(12f, 12.6f, 9.6f, 4.2f)) c.DrawPath(p, s);
                break;
            case ToolbarGlyph.Sidebar:
                // Window frame with a divider at x 9.4 and three short list lines in the left
                // pane.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(2.8f, 4.8f, 18.4f, 14.4f), 2.6f), s);
                Line(c, s, 9.4f, 4.8f, 9.4f, 19.2f);
                Line(c, s, 5.4f, 8.4f, 7f, 8.4f);
                Line(c, s, 5.4f, 11.2f, 7f, 11.2f);
                Line(c, s, 5.4f, 14f, 7f, 14f);
                break;
            case ToolbarGlyph.PageOrganize:
                // Four equal tiles of 7.6 with a 2-unit gap between them.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(3.4f, 3.4f, 7.6f, 7.6f), 1.8f), s);
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(13f, 3.4f, 7.6f, 7.6f), 1.8f), s);
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(3.4f, 13f, 7.6f, 7.6f), 1.8f), s);
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(13f, 13f, 7.6f, 7.6f), 1.8f), s);
                break;
            case ToolbarGlyph.PageInsert:
                // Page with a folded corner, drawn as the outline plus two fold lines.
                using (var p = Svg("M6 2.8 H13.6 L18 7.2 V21.2 H6 Z"))
                {
                    c.DrawPath(p, s);
                    Line(c, s, 13.6f, 2.8f, 13.6f, 7.2f);
                    Line(c, s, 13.6f, 7.2f, 18f, 7.2f);
                    // The erase circle reaches radius 5.4, past the badge stroke's outer edge at
                    // 4.4 + 0.8 = 5.2, so it clears the page outline under the badge with a thin
                    // margin before the badge and plus sign are drawn.
                    c.DrawCircle(17.4f, 17.4f, 5.4f, erase);
                    c.DrawCircle(17.4f, 17.4f, 4.4f, s);
                    Line(c, s, 17.4f, 15.2f, 17.4f, 19.6f);
                    Line(c, s, 15.2f, 17.4f, 19.6f, 17.4f);
                }
                break;
            case ToolbarGlyph.PageMerge:
                // Three rounded squares of size 12 stepping by 3.2 to the lower right; each later
                // one is first erased and then stroked, so it hides the parts of the earlier ones
                // behind it.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(3f, 3f, 12f, 12f), 2f), s);
                using (var fg = new SKRoundRect(
                    SKRect.Create(6.2f, 6.2f, 12f, 12f), 2f))
                {
                    c.DrawRoundRect(fg, erase);
                    c.DrawRoundRect(fg, s);
                }
                using (var ck = new SKRoundRect(
                    SKRect.Create(9.4f, 9.4f, 12f, 12f), 2f))
                {
                    c.DrawRoundRect(ck, erase);
                    c.DrawRoundRect(ck, s);
                }
                break;
            case ToolbarGlyph.PageSplit:
                // Scissors: two handle rings and two blades that cross.
                c.DrawCircle(6.4f, 17.6f, 3f, s);
                c.DrawCircle(17.6f, 17.6f, 3f, s);
                Line(c, s, 8.6f, 15.4f, 18.8f, 3.4f);
                Line(c, s, 15.4f, 15.4f, 5.2f, 3.4f);
                break;
            case ToolbarGlyph.PageDelete:
                // Lid line, bin body and handle, then two slightly tilted slats.
                Line(c, s, 3.6f, 6.4f, 20.4f, 6.4f);
                using (var p = Svg("M5.8 6.4 L7 20.4 H17 L18.2 6.4")) c.DrawPath(p, s);
                using (var p = Svg("M9.2 6.4 V3.6 H14.8 V6.4")) c.DrawPath(p, s);
                Line(c, s, 10.2f, 10f, 10.4f, 17f);
                Line(c, s, 13.8f, 10f, 13.6f, 17f);
                break;
            case ToolbarGlyph.PageUp:
                // Shaft, then the two arms of the head meeting at the top point (12, 3.8);
                // PageDown uses the same shape pointing down.
                Line(c, s, 12f, 20.4f, 12f, 3.8f);
                Line(c, s, 12f, 3.8f, 5.6f, 10.2f);
                Line(c, s, 12f, 3.8f, 18.4f, 10.2f);
                break;
            case ToolbarGlyph.PageDown:
                Line(c, s, 12f, 3.6f, 12f, 20.2f);
                Line(c, s, 12f, 20.2f, 5.6f, 13.8f);
                Line(c, s, 12f, 20.2f, 18.4f, 13.8f);
                break;
            case ToolbarGlyph.AlignLeft:
            case ToolbarGlyph.AlignCenter:
            case ToolbarGlyph.AlignRight:
                // The full-width lines at y 6 and 14 are shared, and only the short lines at y 10
                // and 18 move: Left 4→14, Center 7→17, Right 10→20.
                var (pwX, pxX) = AlignShortStroke(glyph);
                Line(c, s, 4f, 6f, 20f, 6f);
                Line(c, s, pwX, 10f, pxX, 10f);
                Line(c, s, 4f, 14f, 20f, 14f);
                Line(c, s, pwX, 18f, pxX, 18f);
                break;
            case ToolbarGlyph.Open:
                // Folder with a tab on the upper left, plus a line marking the flap.
                using (var p = Svg(
                    "M3 7.4 A1.6 1.6 0 0 1 4.6 5.8 H9.2 L11.2 7.8 H19.4 " +
                    "A1.6 1.6 0 0 1 21 9.4 V17.6 A1.6 1.6 0 0 1 19.4 19.2 H4.6 " +
                    "A1.6 1.6 0 0 1 3 17.6 Z"))
                {
                    c.DrawPath(p, s);
                    Line(c, s, 3.4f, 10.8f, 20.6f, 10.8f);
                }
                break;
            case ToolbarGlyph.Cloud:
                using (var lobe1 = new SKPath())
                using (var lobe2 = new SKPath())
                using (var lobe3 = new SKPath())
                using (var baseRect = new SKPath())
                {
                    // Three circles and a rectangle that fills the space between the lower lobes.
                    lobe1.AddCircle(7.2f, 14.4f, 4.2f,
                        SKPathDirection.Clockwise);
                    lobe2.AddCircle(12f, 11.2f, 5.4f,
                        SKPathDirection.Clockwise);
                    lobe3.AddCircle(17f, 14.6f, 4f,
                        SKPathDirection.Clockwise);
                    baseRect.AddRect(
                        SKRect.Create(7.2f, 12f, 9.8f, 6.6f),
                        SKPathDirection.Clockwise);
                    // The parts are unioned one by one so the stroke outlines only the outer edge;
                    // each Op can return null, which the ?. calls pass on, and a null result draws
                    // nothing.
                    using var union = lobe1.Op(lobe2, SKPathOp.Union);
                    using var threeLobes = union?.Op(lobe3, SKPathOp.Union);
                    using var cloud = threeLobes?.Op(baseRect, SKPathOp.Union);
                    if (cloud is not null)
                    {
                        c.DrawPath(cloud, s);
                    }
                }
                break;
            case ToolbarGlyph.ClearText:
                // Filled disc, then a Clear-blend cross that punches the X out as transparent
                // lines.
                c.DrawCircle(12f, 12f, 8.6f, f);
                using (var cross = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 2f,
                    StrokeCap = SKStrokeCap.Round,
                    BlendMode = SKBlendMode.Clear
                })
                {
                    Line(c, cross, 8.8f, 8.8f, 15.2f, 15.2f);
                    Line(c, cross, 15.2f, 8.8f, 8.8f, 15.2f);
                }
                break;
            case ToolbarGlyph.PenFine:
            case ToolbarGlyph.PenMedium:
            case ToolbarGlyph.PenBold:
                // The three width tiers are the same swish stroke at 1 / 2.2 / 4 px.
                var baseWidth = s.StrokeWidth;
                // Any glyph other than PenFine or PenBold, which here means PenMedium, gets the
                // middle 2.2 width.
                s.StrokeWidth = glyph switch
                {
                    ToolbarGlyph.PenFine => 1f,
                    ToolbarGlyph.PenBold => 4f,
                    _ => 2.2f
                };
                using (var ink = Svg("M4 14 C7 8, 10 8, 12 12 S17 16, 20 10"))
                {
                    c.DrawPath(ink, s);
                    // The width is restored inside the using block, after the only draw that needs
                    // it.
                    s.StrokeWidth = baseWidth;
                }
                break;
            case ToolbarGlyph.Calendar:
                // Calendar frame, header line and two binding rings at the top.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(3f, 4.6f, 18f, 16.2f), 2.4f), s);
                Line(c, s, 3.4f, 9.4f, 20.6f, 9.4f);
                Line(c, s, 8f, 2.6f, 8f, 6.4f);
                Line(c, s, 16f, 2.6f, 16f, 6.4f);
                // Five day dots: three in the first row and two in the second.
                foreach (var (cx, cy) in new[]
                {
                    (7.6f, 13f), (12f, 13f), (16.4f, 13f),
                    (7.6f, 16.8f), (12f, 16.8f)
                })
                {
                    c.DrawCircle(cx, cy, 1.15f, f);
                }
                break;
            case ToolbarGlyph.NewTab:
                var linesWidth = s.StrokeWidth;
                // Plus sign at 2.4 units, with the width restored afterwards.
                s.StrokeWidth = 2.4f;
                Line(c, s, 12f, 4.5f, 12f, 19.5f);
                Line(c, s, 4.5f, 12f, 19.5f, 12f);
                s.StrokeWidth = linesWidth;
                break;
            case ToolbarGlyph.CloseTab:
                var closedWidth = s.StrokeWidth;
                // Cross at 3 units, with the width restored afterwards.
                s.StrokeWidth = 3f;
                Line(c, s, 5.5f, 5.5f, 18.5f, 18.5f);
                Line(c, s, 18.5f, 5.5f, 5.5f, 18.5f);
                s.StrokeWidth = closedWidth;
                break;
            case ToolbarGlyph.RotateLeft:
            case ToolbarGlyph.RotateRight:
                // The left glyph is the right glyph mirrored.
                var mirror = glyph == ToolbarGlyph.RotateRight;
                // Saves the transform so the mirror below only applies to this glyph.
                c.Save();
                if (!mirror)
                {
                    // For RotateLeft, translating by 24 and scaling x by −1 maps each x to 24 − x,
                    // so the right-turning drawing comes out flipped.
                    c.Translate(Grid, 0f);
                    c.Scale(-1f, 1f);
                }
                // Page outline in the lower left.
                c.DrawRoundRect(new SKRoundRect(
                    SKRect.Create(3.4f, 11.4f, 9.6f, 10.2f), Stroke), s);
                using (var dim = new SKPath())
                {
                    // Arc on a circle centred at (14.6, 10.6) with radius 6 from 180° over the top
                    // to 350°, ending near (20.5, 9.6) next to the arrowhead.
                    dim.AddArc(
                        SKRect.Create(8.6f, 4.6f, 12f, 12f),
                        180f, 170f);
                    c.DrawPath(dim, s);
                }
                using (var head = new SKPath())
                {
                    // Filled triangle pointing down at the arc's right end, with its tip at (20.4,
                    // 13.4).
                    head.MoveTo(17.9f, 9.9f);
                    head.LineTo(22.9f, 9.9f);
                    head.LineTo(20.4f, 13.4f);
                    head.Close();
                    c.DrawPath(head, f);
                }
                // Restores the transform after the mirrored drawing.
                c.Restore();
                break;
        }
    }

    /// <summary>
    /// Per-alignment middle-line geometry (x0, x1): Left 4→14, Center 7→17,
    /// Right 10→20.
    /// </summary>
    internal static (float X0, float X1) AlignShortStroke(
        ToolbarGlyph glyph) => glyph switch
        {
            ToolbarGlyph.AlignCenter => (7f, 17f),
            ToolbarGlyph.AlignRight => (10f, 20f),
            _ => (4f, 14f)
        };

    /// <summary>
    /// Draws a lens circle and a handle running from the lens rim at 45° to (handleEnd, handleEnd),
    /// so the handle lies on the lens's diagonal only when cx equals cy, as in every call here. The
    /// handle is 0.5 thicker than the current stroke, and the width is restored afterwards.
    /// </summary>
    private static void Magnifier(
        SKCanvas c,
        SKPaint s,
        float cx,
        float cy,
        float r,
        float handleEnd)
    {
        c.DrawCircle(cx, cy, r, s);
        var w = s.StrokeWidth;
        s.StrokeWidth = w + 0.5f;
        // r / √2 is the 45° offset of the rim point; r = 6.3 gives about 4.455, so with 0.5 added
        // the handle starts near (15.36, 15.36).
        var off = r / Math.Sqrt(2d);
        c.DrawLine(
            cx + (float)off + 0.5f,
            cy + (float)off + 0.5f,
            handleEnd,
            handleEnd,
            s);
        s.StrokeWidth = w;
    }

    /// <summary>
    /// Returns a copy grown by `by` on each side, with a corner radius of the upper left radius
    /// plus `by`, so the outline of the copy stays parallel to the original: a radius of 2 grown by
    /// 1.4 becomes 3.4.
    /// </summary>
    private static SKRoundRect Inflate(
        SKRoundRect rr,
        float by)
    {
        // SKRect is a struct, so this Inflate changes a local copy and rr keeps its size.
        var rect = rr.Rect;
        rect.Inflate(by, by);
        return new SKRoundRect(
            rect,
            rr.Radii[0].X + by);
    }

    /// <summary>
    /// Builds a closed ten-point star that alternates outer and inner radii every 36°, starting
    /// straight up; the caller disposes the path.
    /// </summary>
    private static SKPath StarPath(
        float cx,
        float cy,
        float outer,
        float inner)
    {
        var star = new SKPath();
        for (var i = 0; i < 10; i++)
        {
            // Starting at −90° puts point 0 at the top: (cx, cy − outer), which is (12, 3.0) for
            // the toolbar star.
            var angle = -Math.PI / 2d + i * Math.PI / 5d;
            // Even indices are the tips and odd ones the inner corners between them.
            var r = i % 2 == 0 ? outer : inner;
            var x = cx + (float)(Math.Cos(angle) * r);
            var y = cy + (float)(Math.Sin(angle) * r);
            if (i == 0)
            {
                star.MoveTo(x, y);
            }
            else
            {
                star.LineTo(x, y);
            }
        }
        star.Close();
        return star;
    }
}
