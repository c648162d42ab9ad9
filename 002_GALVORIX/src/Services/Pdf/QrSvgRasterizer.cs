using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Rasterizes a QR code SVG to PNG: the first path is filled, without antialiasing, over the
/// background rect's color. Null on any parse or encode failure.
/// </summary>
public static class QrSvgRasterizer
{
    // viewBox="minx miny w h".
    private static readonly Regex ViewBox = new(
        @"viewBox=""\s*(?<minx>-?[0-9.]+)[\s,]+(?<miny>-?[0-9.]+)[\s,]+(?<w>[0-9.]+)[\s,]+(?<h>[0-9.]+)\s*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // width="..." height="..." on the root (used when viewBox is absent).
    private static readonly Regex SvgTag = new(
        @"<svg\b[^>]*\bwidth=""(?<w>[0-9.]+)""[^>]*\bheight=""(?<h>[0-9.]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // background rect:  <rect x="0" y="0" width="N" height="N" style="fill:#ffffff"/>
    private static readonly Regex RectFill = new(
        @"<rect\b[^>]*fill:(?<fill>#[0-9a-fA-F]{3,8})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RectFillAttr = new(
        @"<rect\b[^>]*\bfill=""(?<fill>#[0-9a-fA-F]{3,8})""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // code path:  <path ... fill:#000000" d="..."   (fill may be in style= or an attribute)
    private static readonly Regex PathTag = new(
        @"<path\b(?<attrs>[^>]*)\bd=""(?<d>[^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PathFill = new(
        @"fill:(?<fill>#[0-9a-fA-F]{3,8})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PathFillAttr = new(
        @"\bfill=""(?<fill>#[0-9a-fA-F]{3,8})""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Rasterize the QR SVG to square PNG bytes of <paramref name="pixelSize"/> pixels.</summary>
    public static byte[]? Render(string svg, int pixelSize = 256)
    {
        // Any empty input or non-positive size yields null before parsing starts.
        if (string.IsNullOrWhiteSpace(svg) || pixelSize <= 0) return null;
        try
        {
            double vbW = 0, vbH = 0;                       // SVG user units
            var vb = ViewBox.Match(svg);
            if (vb.Success)
            {
                vbW = ParseD(vb.Groups["w"].Value, 0);
                vbH = ParseD(vb.Groups["h"].Value, 0);
            }
            // The viewBox size wins. The root width and height are read only when it is missing or
            // zero.
            if (vbW <= 0 || vbH <= 0)
            {
                var sz = SvgTag.Match(svg);
                if (sz.Success) { vbW = ParseD(sz.Groups["w"].Value, 0); vbH = ParseD(sz.Groups["h"].Value, 0); }
            }
            // With no usable size, the SVG is treated as 256 units square.
            if (vbW <= 0 || vbH <= 0) { vbW = 256; vbH = 256; }

            var pathMatch = PathTag.Match(svg);
            // Only the first path with a d attribute is drawn, so an SVG without one yields null.
            if (!pathMatch.Success) return null;
            using var skPath = SKPath.ParseSvgPathData(pathMatch.Groups["d"].Value);
            if (skPath is null || skPath.IsEmpty) return null;

            var bg = RectFill.Match(svg);
            // A fill given in style takes precedence over a fill attribute on the rect.
            if (!bg.Success) bg = RectFillAttr.Match(svg);
            var bgColor = bg.Success ? ParseColor(bg.Groups["fill"].Value, SKColors.White) : SKColors.White;

            var attrs = pathMatch.Groups["attrs"].Value;
            var fillM = PathFill.Match(attrs);
            // The fill is searched only within the matched path's own attributes, not the whole
            // document.
            if (!fillM.Success) fillM = PathFillAttr.Match(attrs);
            var fgColor = fillM.Success ? ParseColor(fillM.Groups["fill"].Value, SKColors.Black) : SKColors.Black;

            using var surface = SKSurface.Create(new SKImageInfo(pixelSize, pixelSize, SKColorType.Bgra8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            canvas.Clear(bgColor);
            // Scales user units to pixels per axis, so a non-square viewBox is stretched to the
            // square output.
            canvas.Scale((float)(pixelSize / vbW), (float)(pixelSize / vbH));
            // Antialiasing is off so module edges stay hard-edged.
            using var paint = new SKPaint { Color = fgColor, IsAntialias = false, Style = SKPaintStyle.Fill };
            canvas.DrawPath(skPath, paint);
            canvas.Flush();

            using var img = surface.Snapshot();
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch
        {
            // Any exception, including a failed surface or encode, yields null instead of
            // propagating.
            return null;
        }
    }

    // SVG attribute values use a period decimal separator and carry no units here.
    private static double ParseD(string s, double fallback) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// An unparseable color falls back to the given default.
    /// </summary>
    private static SKColor ParseColor(string hex, SKColor fallback) =>
        string.IsNullOrWhiteSpace(hex) ? fallback : (SKColor.TryParse(hex, out var c) ? c : fallback);
}
