/*
 * Scales each normalized point by the canvas size and joins the points with straight segments into
 * one path, stroked with round caps and joins.
 */
using SkiaSharp;

namespace GALVORIX.Services;

// Draws a single stroke of normalized points in black on a white canvas.
public static class StrokeMirrorDrawing
{
    public const float LineWidth = 2.4f;

    public static void Draw(SKCanvas canvas, int width, int height, IReadOnlyList<StrokePoint> stroke)
    {
        canvas.Clear(SKColors.White);
        // Clearing runs before this guard, so a null or one-point stroke, or a zero size, still
        // leaves a blank white canvas.
        if (width <= 0 || height <= 0 || stroke == null || stroke.Count <= 1) return;

        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            StrokeWidth = LineWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true,
        };
        using var path = new SKPath();
        // X scales by width and Y by height, so X 0.5 on width 200 lands at 100.
        path.MoveTo((float)(stroke[0].X * width), (float)(stroke[0].Y * height));
        for (int i = 1; i < stroke.Count; i++)
            path.LineTo((float)(stroke[i].X * width), (float)(stroke[i].Y * height));
        canvas.DrawPath(path, paint);
    }
}
