using Galvorix.Core.Geometry;
using Galvorix.Core.Shapes;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Paints <see cref="ShapeModel"/>s over page pixels, using the op mapping in
/// <see cref="ToSkPath"/> and a <see cref="ShapeCanvasMap"/>.
/// </summary>
public static class ShapePainter
{
    /// <summary>SKPath in a shape's <see cref="ShapePath"/> geometry. Pure.</summary>
    public static SKPath ToSkPath(ShapePath path,
        SKPathFillType fill = SKPathFillType.Winding)
    {
        var sk = new SKPath { FillType = fill };
        foreach (ShapePathOp op in path.Ops)
        {
            // Verbs not listed here are skipped silently.
            switch (op.Verb)
            {
                case ShapePathVerb.MoveTo:
                    sk.MoveTo((float)op.P1.X, (float)op.P1.Y);
                    break;
                case ShapePathVerb.LineTo:
                    sk.LineTo((float)op.P1.X, (float)op.P1.Y);
                    break;
                case ShapePathVerb.CurveTo:
                    sk.CubicTo((float)op.P1.X, (float)op.P1.Y, (float)op.P2.X, (float)op.P2.Y,
                        (float)op.P3.X, (float)op.P3.Y);
                    break;
                case ShapePathVerb.Close:
                    sk.Close();
                    break;
            }
        }
        return sk;
    }

    /// <summary>
    /// Paint one shape into a canvas, with <paramref name="toCanvas"/> applied
    /// after the canvas's current matrix. <paramref name="alphaScale"/>
    /// 0-255 scales the shape's opacity.
    /// </summary>
    public static void Draw(SKCanvas canvas, SKMatrix toCanvas, ShapePaint? paint,
        byte alphaScale = 255)
    {
        // A null or empty path draws nothing and leaves the canvas state untouched.
        if (paint is null || paint.Path.IsEmpty) return;
        using SKPath path = ToSkPath(paint.Path);
        // Combines the two alphas. Opacity 0.5 with alphaScale 255 gives 128, and out-of-range
        // opacity is clamped into 0..255.
        byte opacity = (byte)Math.Clamp(Math.Round(paint.Opacity * alphaScale), 0, 255);

        var fill = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(paint.Ink.R, paint.Ink.G, paint.Ink.B, opacity)
        };
        SKPaint use = fill;
        try
        {
            if (paint.Mode == ShapePaintMode.Fill)
            {
                use.Style = SKPaintStyle.Fill;
            }
            else
            {
                use.Style = SKPaintStyle.Stroke;
                use.StrokeWidth = (float)paint.LineWidth;
                use.StrokeCap = SKStrokeCap.Butt;
                use.StrokeJoin = paint.Join == ShapeLineJoin.Round
                    ? SKStrokeJoin.Round : SKStrokeJoin.Miter;
                // A miter limit of 10 bevels sharp corners instead of letting spikes grow without
                // bound.
                use.StrokeMiter = 10f;
            }

            // The matrix is restored to the caller's saved state even if DrawPath throws.
            int saved = canvas.Save();
            try
            {
                // PreConcat applies the content map after the caller's matrix.
                SKMatrix combined = canvas.TotalMatrix.PreConcat(toCanvas);
                canvas.SetMatrix(combined);
                canvas.DrawPath(path, use);
            }
            finally
            {
                canvas.RestoreToCount(saved);
            }
        }
        finally
        {
            use.Dispose();
        }
    }

    /// <summary>
    /// Paint a stored (model-space, PDF user-space +y-up) <paramref name="shape"/>
    /// with <paramref name="map"/> in force.
    /// </summary>
    public static void Draw(SKCanvas canvas, ShapeCanvasMap map, ShapeModel shape,
        byte alphaScale = 255) =>
        Draw(canvas, map.CanvasMatrix, shape.Paint, alphaScale);
}

/// <summary>
/// Geometry for painting shapes over a rendered page. Shapes are stored in
/// page space (PDF user space, y-up); the rendered page is a bitmap, so shape
/// paint coords = page points scaled + y-flipped, with the view rotation
/// (snapped to a multiple of 90°) composed on top. <see cref="ToPageAffine"/>
/// inverts back to page space including the rotation.
/// </summary>
public readonly record struct ShapeCanvasMap(
    Affine ToCanvasAffine, Affine ToPageAffine, RectD Page, int Rotation, double Scale)
{
    /// <summary>Map for a rendered page; null when degenerate.</summary>
    public static ShapeCanvasMap? For(RectD crop, int rotation, double widthPx, double heightPx)
    {
        // An empty crop or bitmap would divide by zero and give a singular map with no inverse.
        if (crop.Width <= 0 || crop.Height <= 0 || widthPx <= 0 || heightPx <= 0) return null;

        // Normalizes negative input into 0..359 before snapping, so -90 becomes 270.
        int rot = ((rotation % 360) + 360) % 360;
        // Rounds to the nearest quarter turn, with ties going up: 44 becomes 0, 45 becomes 90 and
        // 315 becomes 0. The modulo folds 360 back to 0.
        rot = ((rot + 45) / 90 * 90) % 360;          // snap to a quarter turn
        bool swapped = rot is 90 or 270;
        double postW = swapped ? crop.Height : crop.Width;
        double postH = swapped ? crop.Width : crop.Height;
        // Scale comes from the post-rotation page size, so at 90 or 270 the bitmap width pairs
        // with the crop height. Example: a 600x800 crop at 90 degrees into 1600x1200 px gives sx =
        // sy = 2.
        double sx = widthPx / postW, sy = heightPx / postH;

        // Each case sends the crop's visible top-left corner to pixel (0,0) and flips y to point
        // down. At 0 degrees, (MinX, MaxY) maps to (0,0) and (MaxX, MinY) maps to (widthPx,
        // heightPx).
        Affine toCanvas = rot switch
        {
            90 => new Affine(0, sy, sx, 0, -sx * crop.MinY, -sy * crop.MinX),
            180 => new Affine(-sx, 0, 0, sy, sx * crop.MaxX, -sy * crop.MinY),
            270 => new Affine(0, -sy, -sx, 0, sx * crop.MaxY, sy * crop.MaxX),
            _ => new Affine(sx, 0, 0, -sy, -sx * crop.MinX, sy * crop.MaxY),
        };
        // Scale records only sx. The inverse is stored here so ToPage needs no per-call inversion.
        return new ShapeCanvasMap(toCanvas, toCanvas.Invert(), crop, rot, sx);
    }

    /// <summary>Page point → display-bitmap pixel.</summary>
    public SKPoint ToCanvas(PointD p)
    {
        (double x, double y) = ToCanvasAffine.Apply(p.X, p.Y);
        return new SKPoint((float)x, (float)y);
    }

    /// <summary>Display-bitmap pixel → page point (includes the view rotation).</summary>
    public PointD ToPage(double px, double py)
    {
        (double x, double y) = ToPageAffine.Apply(px, py);
        return new PointD(x, y);
    }

    /// <summary>Page rect → display-bitmap rect.</summary>
    public SKRect ToCanvas(RectD r)
    {
        RectD c = ToCanvasAffine.Apply(r);
        return SKRect.Create((float)c.X, (float)c.Y, (float)c.Width, (float)c.Height);
    }

    /// <summary>A y-down canvas rect as a view-up rect (negate y).</summary>
    public static RectD ViewUp(SKRect r) =>
        new(r.Left, -r.Bottom, r.Width, r.Height);

    /// <summary>A y-down canvas point as view-up (negate y).</summary>
    public static PointD ViewUp(double px, double py) => new(px, -py);

    /// <summary>A view-up rect as a y-down canvas SKRect (negate y).</summary>
    public static SKRect FromViewUp(RectD r) =>
        SKRect.Create((float)r.X, (float)-r.MaxY, (float)r.Width, (float)r.Height);

    /// <summary>
    /// <see cref="ToCanvasAffine"/> expressed as an SKMatrix; shape painting
    /// concatenates this onto the canvas.
    /// </summary>
    public SKMatrix CanvasMatrix
    {
        get
        {
            Affine a = ToCanvasAffine;
            // SKMatrix is row-major (ScaleX, SkewX, TransX, SkewY, ScaleY, TransY, persp). This
            // places the affine's C into SkewX and B into SkewY.
            return new SKMatrix((float)a.A, (float)a.C, (float)a.Tx,
                                (float)a.B, (float)a.D, (float)a.Ty, 0, 0, 1);
        }
    }
}
