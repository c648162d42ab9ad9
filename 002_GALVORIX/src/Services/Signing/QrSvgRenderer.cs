/*
 * Turns an SVG string into a frozen square WPF bitmap, using regular expressions rather than an
 * XML parser. Render takes the drawing size from the svg tag through ParseViewport.
 * EnumerateElements collects rect and path matches and sorts them by position, so later elements
 * paint over earlier ones. TryDrawRect and TryDrawPath draw each match into one DrawingGroup,
 * which is then rendered into a RenderTargetBitmap whose DPI is scaled so the viewport's long edge
 * fills the requested size. An exception, or no element drawn, yields null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GALVORIX.Services.Signing
{
    /// <summary>
    /// Renders a small, self-contained QR SVG (only &lt;svg&gt;/&lt;rect&gt;/&lt;path&gt; elements) into a WPF
    /// <see cref="ImageSource"/>. Elements are drawn in document order onto one <see cref="DrawingContext"/>.
    /// </summary>
    /// <remarks>
    /// If nothing drawable is found, or anything fails, this returns <see langword="null"/> rather than throwing.
    /// </remarks>
    public static class QrSvgRenderer
    {
        /// <summary>
        /// Only the opening svg tag is matched, so the size attributes below are read from that tag
        /// alone and never from child elements.
        /// </summary>
        private static readonly Regex SvgTagRx = new Regex(@"<svg\b[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The origin values may be negative but width and height may not; spaces or commas
        /// separate them, and only the w and h groups are used.
        /// </summary>
        private static readonly Regex ViewBoxRx = new Regex(
            @"\bviewBox=""\s*(?<x>[-\d.]+)[ ,]+(?<y>[-\d.]+)[ ,]+(?<w>[\d.]+)[ ,]+(?<h>[\d.]+)""",
            RegexOptions.IgnoreCase);
        private static readonly Regex WidthRx = new Regex(@"\bwidth=""(?<w>[\d.]+)""", RegexOptions.IgnoreCase);
        private static readonly Regex HeightRx = new Regex(@"\bheight=""(?<h>[\d.]+)""", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a rect tag up to the first '&gt;', with or without a self-closing slash; the
        /// attrs group is not used, since later code scans the whole match.
        /// </summary>
        private static readonly Regex RectRx = new Regex(
            @"<rect\b(?<attrs>[^>]*?)/?>",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Path tags without a d attribute do not match at all, so they are silently not drawn.
        /// </summary>
        private static readonly Regex PathRx = new Regex(
            @"<path\b(?<attrs>[^>]*?)\bd=""(?<d>[^""]+)""(?<rest>[^>]*?)/?>",
            RegexOptions.IgnoreCase);
        private static readonly Regex AttrRx = new Regex(
            @"\b(?<k>x|y|width|height)=""(?<v>[-\d.]+)""",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts both a fill attribute and a fill declaration inside a style value, but only hex
        /// colours of 3 to 8 digits; named or rgb() colours fall back to the default.
        /// </summary>
        private static readonly Regex FillRx = new Regex(
            @"fill\s*[:=]\s*[""']?\s*(?<c>#[0-9a-fA-F]{3,8})",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Renders <paramref name="svg"/> (a standalone SVG document string) into an <see cref="ImageSource"/> of
        /// <paramref name="renderPixels"/> square. Returns <see langword="null"/> if nothing drawable was found.
        /// </summary>
        public static ImageSource? Render(string svg, int renderPixels = 320)
        {
            if (string.IsNullOrWhiteSpace(svg)) return null;
            try
            {
                var (viewW, viewH) = ParseViewport(svg);
                var group = new DrawingGroup();
                bool drewAnything = false;
                using (var dc = group.Open())
                {
                    // Drawing follows source order, so a background rect that comes first ends up
                    // underneath the paths.
                    foreach (var element in EnumerateElements(svg))
                    {
                        switch (element.Kind)
                        {
                            case ElementKind.Rect:
                                if (TryDrawRect(dc, element.Fragment, viewW, viewH)) drewAnything = true;
                                break;
                            case ElementKind.Path:
                                if (TryDrawPath(dc, element.Fragment)) drewAnything = true;
                                break;
                        }
                    }
                }

                // Returning here skips bitmap allocation when no element could be drawn.
                if (!drewAnything) return null;
                group.Freeze();

                var visual = new DrawingVisual();
                using (var vdc = visual.RenderOpen())
                    vdc.DrawDrawing(group);

                // For a 33 by 33 viewBox at 320 pixels, scale is about 9.7 and DPI about 931, so
                // each viewBox unit covers about 9.7 pixels. A 100 by 50 viewBox gives scale 3.2
                // and fills only the top 160 rows; the rest stays transparent.
                double longEdge = Math.Max(viewW, viewH);
                if (longEdge <= 0) longEdge = renderPixels;
                double scale = renderPixels / longEdge;
                var bmp = new RenderTargetBitmap(
                    renderPixels, renderPixels, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                bmp.Render(visual);
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private enum ElementKind { Rect, Path }

        private static System.Collections.Generic.IEnumerable<(ElementKind Kind, int Index, string Fragment)> EnumerateElements(string svg)
        {
            var found = new System.Collections.Generic.List<(ElementKind, int, string)>();
            // Two separate regex passes lose document order, so the sort by match index restores
            // it; a rect and a path can never start at the same index.
            foreach (Match m in RectRx.Matches(svg)) found.Add((ElementKind.Rect, m.Index, m.Value));
            foreach (Match m in PathRx.Matches(svg)) found.Add((ElementKind.Path, m.Index, m.Value));
            found.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            return found;
        }

        private static (double W, double H) ParseViewport(string svg)
        {
            var svgTag = SvgTagRx.Match(svg);
            if (svgTag.Success)
            {
                var tag = svgTag.Value;
                // The shapes are in viewBox units, so a usable viewBox wins over explicit width
                // and height.
                var vb = ViewBoxRx.Match(tag);
                if (vb.Success
                    && TryNum(vb.Groups["w"].Value, out double vw) && vw > 0
                    && TryNum(vb.Groups["h"].Value, out double vh) && vh > 0)
                {
                    return (vw, vh);
                }
                var wm = WidthRx.Match(tag);
                var hm = HeightRx.Match(tag);
                if (wm.Success && hm.Success
                    && TryNum(wm.Groups["w"].Value, out double w) && w > 0
                    && TryNum(hm.Groups["h"].Value, out double h) && h > 0)
                {
                    return (w, h);
                }
            }
            // Used when the svg tag has neither a usable viewBox nor positive width and height.
            return (256, 256);
        }

        /// <summary>
        /// A rect with no usable width or height takes the full viewport size, and x and y default
        /// to 0. A size-less rect therefore becomes a full-image background, white unless a fill is
        /// given.
        /// </summary>
        private static bool TryDrawRect(DrawingContext dc, string fragment, double viewW, double viewH)
        {
            double x = 0, y = 0, width = 0, height = 0;
            foreach (Match m in AttrRx.Matches(fragment))
            {
                // Values that fail to parse are skipped, leaving that attribute at its default.
                if (!TryNum(m.Groups["v"].Value, out double v)) continue;
                switch (m.Groups["k"].Value.ToLowerInvariant())
                {
                    case "x": x = v; break;
                    case "y": y = v; break;
                    case "width": width = v; break;
                    case "height": height = v; break;
                }
            }
            if (width <= 0) width = viewW;
            if (height <= 0) height = viewH;
            if (width <= 0 || height <= 0) return false;

            var color = ParseFill(fragment, Colors.White);
            dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(x, y, width, height));
            return true;
        }

        private static bool TryDrawPath(DrawingContext dc, string fragment)
        {
            // Matching the fragment again is how the d attribute is pulled out of the path text.
            var dMatch = PathRx.Match(fragment);
            if (!dMatch.Success) return false;
            var data = dMatch.Groups["d"].Value;
            if (string.IsNullOrWhiteSpace(data)) return false;

            Geometry geometry;
            // WPF path markup is close to SVG path data; data that WPF cannot parse drops only
            // this element rather than failing the whole render.
            try { geometry = Geometry.Parse(data); }
            catch (Exception) { return false; }
            // Parsed geometry defaults to even-odd filling, which would punch holes where subpaths
            // overlap; nonzero fills them solid.
            if (geometry is PathGeometry pg) pg.FillRule = FillRule.Nonzero; else if (geometry is StreamGeometry sg) sg.FillRule = FillRule.Nonzero;
            geometry.Freeze();

            // Paths without a recognised fill are drawn near-black.
            var color = ParseFill(fragment, Color.FromRgb(0x0A, 0x0A, 0x0A));
            dc.DrawGeometry(new SolidColorBrush(color), null, geometry);
            return true;
        }

        /// <summary>
        /// Only the first fill match in the fragment counts. WPF reads 8 hex digits as alpha first,
        /// and 5- or 7-digit values throw, which is caught so the fallback is used.
        /// </summary>
        private static Color ParseFill(string fragment, Color fallback)
        {
            if (string.IsNullOrEmpty(fragment)) return fallback;
            var m = FillRx.Match(fragment);
            if (!m.Success) return fallback;
            try
            {
                var parsed = ColorConverter.ConvertFromString(m.Groups["c"].Value);
                if (parsed is Color c) return c;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same whatever the machine's locale is.
        /// </summary>
        private static bool TryNum(string s, out double value) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
