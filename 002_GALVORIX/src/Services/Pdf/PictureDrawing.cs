using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>Skia drawing for picture placements from their PNG bytes, backed by a small
/// decode cache.</summary>
public static class PictureDrawing
{
    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    // Bounded decode cache, keyed by the identity of the byte array.
    private static readonly Dictionary<byte[], SKImage> Images =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// When the cache reaches this limit it is flushed whole rather than evicting one entry.
    /// </summary>
    private const int MaxImages = 32;

    /// <summary>Decodes <paramref name="png"/> (cached) and hands the image to
    /// <paramref name="draw"/>. The cache lock is held while drawing, so a concurrent
    /// reset can't dispose the image mid-draw.</summary>
    public static bool WithImage(byte[]? png, Action<SKImage> draw)
    {
        if (png == null || png.Length == 0)
        {
            return false;
        }
        lock (Images)
        {
            SKImage? image = ImageForLocked(png);
            if (image == null)
            {
                return false;
            }
            // The draw callback runs under the lock, so it must not call back in a way that blocks
            // on another thread holding this lock.
            draw(image);
            return true;
        }
    }

    private static SKImage? ImageForLocked(byte[] png)
    {
        if (Images.TryGetValue(png, out SKImage? cached))
        {
            return cached;
        }
        SKImage? image;
        try
        {
            using var data = SKData.CreateCopy(png);
            using SKImage? encoded = SKImage.FromEncodedData(data);
            // The image is converted to a raster image so that later draws do not decode it again;
            // the encoded wrapper is disposed right away.
            image = encoded?.ToRasterImage(true);
        }
        catch
        {
            image = null;
        }
        if (image == null)
        {
            return null;
        }
        if (Images.Count >= MaxImages)
        {
            // A full flush disposes every cached image. That is safe here because this only runs
            // while the lock is held, so no draw is in progress.
            ResetLocked();
        }
        Images[png] = image;
        return image;
    }

    /// <summary>Disposes and drops every decoded image (call when a document dies).</summary>
    public static void Reset()
    {
        lock (Images)
        {
            ResetLocked();
        }
    }

    private static void ResetLocked()
    {
        foreach (SKImage image in Images.Values)
        {
            image.Dispose();
        }
        Images.Clear();
    }

    /// <summary>The rect the FULL image lands on given a placement FRAME and its crop. The
    /// crop rect maps onto the frame, so the full image extends past the frame on the
    /// cropped sides. The crop is Y-up, so MaxY is its top edge and the top shift uses
    /// (1 - MaxY).</summary>
    public static SKRect FullRect(SKRect frame, Galvorix.Core.Geometry.RectD crop)
    {
        Galvorix.Core.Geometry.RectD c = Galvorix.Core.Pictures.ImageCrop.Sanitized(crop);
        // The full image is scaled so the crop fills the frame. For example, a frame 100 wide with
        // a crop 0.5 wide gives an image 200 wide.
        float w = (float)(frame.Width / c.Width);
        float h = (float)(frame.Height / c.Height);
        float left = frame.Left - (float)(c.MinX * w);
        // For example, with MaxY=0.8 and h=200, the image top sits 40 units above the frame top.
        float top = frame.Top - (float)((1 - c.MaxY) * h); // Y-up crop
        return SKRect.Create(left, top, w, h);
    }

    /// <summary>Draws a decoded image into the page placement <paramref name="frame"/>. The
    /// drawing is clipped to the frame, and the image's <paramref name="crop"/> sub-area is
    /// stretched over the whole frame. <paramref name="pixelsPerPoint"/> scales the border
    /// weight.</summary>
    public static void Draw(
        SKCanvas canvas, byte[]? png, SKRect frame,
        Galvorix.Core.Geometry.RectD crop,
        Galvorix.Core.Pictures.PictureBorder? border, double pixelsPerPoint,
        byte alpha = 255)
    {
        WithImage(png, image => Draw(canvas, image, frame, crop, border, pixelsPerPoint, alpha));
    }

    /// <summary>Overload for callers that already hold the decoded image.</summary>
    public static void Draw(
        SKCanvas canvas, SKImage image, SKRect frame,
        Galvorix.Core.Geometry.RectD crop,
        Galvorix.Core.Pictures.PictureBorder? border, double pixelsPerPoint,
        byte alpha = 255)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }
        int save = canvas.Save();
        try
        {
            canvas.ClipRect(frame, SKClipOperation.Intersect, antialias: true);
            // A white paint with alpha modulates only the opacity of the image, not its colour.
            using var paint = alpha < 255
                ? new SKPaint { Color = SKColors.White.WithAlpha(alpha) }
                : null;
            canvas.DrawImage(image, FullRect(frame, crop), Sampling, paint);
        }
        finally
        {
            canvas.RestoreToCount(save);
        }

        // The border is drawn after the canvas is restored, so the frame clip does not apply to
        // it.
        if (border != null)
        {
            DrawBorder(canvas, frame, border, pixelsPerPoint);
        }
    }

    /// <summary>Strokes the picture border just INSIDE the frame. The weight is resolved
    /// through <c>PictureBorder.EffectiveWeight</c> for the frame's size in points.</summary>
    public static void DrawBorder(
        SKCanvas canvas, SKRect frame,
        Galvorix.Core.Pictures.PictureBorder border, double pixelsPerPoint)
    {
        if (!(pixelsPerPoint > 0))
        {
            return;
        }
        var frameDisplay = new Galvorix.Core.Geometry.RectD(0, 0,
            frame.Width / pixelsPerPoint, frame.Height / pixelsPerPoint);
        double weight = Galvorix.Core.Pictures.PictureBorder.EffectiveWeight(
            frameDisplay, border.Weight);
        if (!(weight > 0))
        {
            return;
        }
        float width = (float)(weight * pixelsPerPoint); // weight is in PDF points
        Galvorix.Core.Color.Rgb24 rgb = border.Rgb;
        using var paint = new SKPaint
        {
            Color = new SKColor(rgb.R, rgb.G, rgb.B),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = width,
            StrokeJoin = SKStrokeJoin.Miter,
            IsAntialias = true,
        };
        // Insetting by half the stroke width keeps the whole stroke inside the frame. For example,
        // a 4 px stroke is inset by 2 px on each side.
        float inset = width / 2f; // sit half the weight inside the frame
        var r = frame;
        r.Inflate(-inset, -inset);
        canvas.DrawRect(r, paint);
    }
}
