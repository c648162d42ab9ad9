using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// The geometry of a signature stamp on a form field. The ink starts at the field's corner and
/// is sized from the field it answers.
public static class FieldSignature
{
    /// The height ink is grown to when the field allows it: a line in print, not a smear.
    public const double LegibleHeight = 24;

    /// How many times its own height a field may give ink before the width caps it.
    public const double MaxHeightFactor = 2;

    /// The ink's box for an image, laid over the field it answers: starting at its corner, never
    /// taller than MaxHeightFactor times the field or wider than it, and never taller than the
    /// space between the field and the page's top edge. Null when there is no field to fill, in
    /// which case the caller keeps the image's own size.
    public static RectD? InkRect(double aspect, RectD field, RectD pageBox)
    {
        // An infinite, NaN or non-positive aspect or field size gives null, and the caller keeps
        // the image's own size.
        if (!double.IsFinite(aspect) || aspect <= 0
            || !double.IsFinite(field.Width) || !double.IsFinite(field.Height)
            || field.Width <= 0 || field.Height <= 0) return null;
        // Grow toward LegibleHeight but never past twice the field, and never below it. A 10-high
        // field gets 20; a 30-high field keeps 30.
        var height = Math.Max(field.Height, Math.Min(LegibleHeight, MaxHeightFactor * field.Height));
        // Width caps it next. With aspect 4 on a 60-wide field, the height drops to 15.
        if (height * aspect > field.Width) height = field.Width / aspect;
        // Room runs up from the field's bottom to the page top, so y grows upward here.
        var room = pageBox.MaxY - field.MinY;
        // The page-top cap is applied last. It can shrink ink below both the field height and the
        // width cap.
        if (height > room) height = room;
        // Catches a field at or above the page top, where room is zero or negative, and any NaN.
        if (!(height > 0) || !double.IsFinite(height)) return null;
        var width = height * aspect;
        return new RectD(field.MinX, field.MinY, width, height);
    }

    /// Where a stamp of the given size, trimmed of its transparent margin, is painted: grown by
    /// inkMargin of its own size. Null for an image with no size.
    public static RectD? StampRect(double imageWidth, double imageHeight, double inkMargin,
        RectD field, RectD pageBox)
    {
        if (!double.IsFinite(imageWidth) || !double.IsFinite(imageHeight)
            || imageWidth <= 0 || imageHeight <= 0) return null;
        // An infinite, NaN or negative margin counts as none.
        var margin = double.IsFinite(inkMargin) ? Math.Max(0, inkMargin) : 0;
        if (InkRect(imageWidth / imageHeight, field, pageBox) is not { } ink) return null;
        // Each side grows by the margin fraction. At 0.04, a 100 by 25 ink box gains 4 and 1 on
        // every side.
        return ink.Inset(-ink.Width * margin, -ink.Height * margin);
    }

    /// How tall ink is, as a ratio of the form field it answers, to one decimal.
    public static double HeightRatio(double stampHeight, double fieldHeight) =>
        Math.Round(stampHeight / Math.Max(fieldHeight, 1) * 10, MidpointRounding.AwayFromZero) / 10;
}
