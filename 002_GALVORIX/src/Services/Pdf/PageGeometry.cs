using Galvorix.Core.Pages;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// A page's box and rotation, and the maps between its displayed (upright) frame and the frames a
/// PDF is written in.
///
/// <para>The displayed frame is the page as a viewer shows it, after /Rotate: fractions 0…1,
/// top-left origin, y down. USER space is the file's Y-up space, offset by the box's corner.
/// The draw frame is what <see cref="XGraphics.FromPdfPage(PdfPage)"/> draws in: the unrotated
/// page, y down from the media box's height, with PDFsharp's untranslated x.</para>
/// </summary>
public static class PageGeometry
{
    /// <summary>The page box: unrotated width and height (<see cref="Uw"/>, <see cref="Uh"/>), its
    /// lower-left corner in user space (<see cref="OffX"/>, <see cref="OffY"/>) and the clockwise
    /// rotation (0, 90, 180 or 270). <see cref="DrawH"/> is the height PDFsharp's draw frame flips
    /// at (the media box's, which a smaller crop box does not share); the box's own when 0.</summary>
    public readonly record struct Box(double Uw, double Uh, double OffX, double OffY, int Rotation, double DrawH = 0);

    /// <summary>The page's visible box and rotation.</summary>
    public static Box Read(PdfPage page)
    {
        var visible = PageThumbnail.VisibleBox(page);
        return new Box(visible.Width, visible.Height, visible.X, visible.Y, PageThumbnail.Rotation(page), page.Height.Point);
    }

    /// <summary>Any /Rotate value to 0, 90, 180 or 270.</summary>
    public static int NormalizeRotation(int rotation) => PageThumbnail.NormalizeRotation(rotation);

    /// <summary>Width of the page as displayed: the box's height at 90 and 270.</summary>
    public static double DisplayedW(in Box b) => IsQuarterTurn(b) ? b.Uh : b.Uw;

    /// <summary>Height of the page as displayed: the box's width at 90 and 270.</summary>
    public static double DisplayedH(in Box b) => IsQuarterTurn(b) ? b.Uw : b.Uh;

    /// <summary>The turn, in XGraphics degrees, that content drawn across the page's rotated
    /// band takes: the page rotation as a signed angle (90, 180, −90).</summary>
    public static double ContentRotationDeg(in Box b) => NormalizeRotation(b.Rotation) switch
    {
        90 => 90,
        180 => 180,
        270 => -90,
        _ => 0,
    };

    /// <summary>Displayed fraction rect (top-left origin, y down) → draw-frame rect.</summary>
    public static XRect ToDrawRect(in Box b, double nx, double ny, double nw, double nh)
    {
        double dw = DisplayedW(in b), dh = DisplayedH(in b);
        // The displayed rect's corners, as display y-up from the bottom, go through the box's
        // rotation into user space; the draw frame is then the user rect flipped at the draw height.
        var user = PictureGeometry.ToUserFrame(
            new Galvorix.Core.Geometry.RectD(nx * dw, (1 - ny - nh) * dh, nw * dw, nh * dh), in b);
        return new XRect(user.X, (b.DrawH > 0 ? b.DrawH : b.Uh) - (user.Y + user.Height), user.Width, user.Height);
    }

    /// <summary>Displayed fraction point (top-left origin, y down) → draw-frame point.</summary>
    public static XPoint ToDrawPoint(in Box b, double nx, double ny)
    {
        var r = ToDrawRect(in b, nx, ny, 0, 0);
        return new XPoint(r.X, r.Y);
    }

    /// <summary>
    /// Draws <paramref name="image"/> into <paramref name="destination"/> (a draw-frame rect from
    /// <see cref="ToDrawRect"/>) turned against the page's rotation, so it reads upright when the
    /// page is displayed.
    /// </summary>
    public static void DrawImageUpright(XGraphics gfx, XImage image, in Box b, XRect destination)
    {
        int rotation = NormalizeRotation(b.Rotation);
        if (rotation == 0)
        {
            gfx.DrawImage(image, destination);
            return;
        }
        // The image's top-left goes to the draw-frame corner that shows as the top-left, and the
        // image is turned back by the page's rotation from there.
        var (corner, width, height) = rotation switch
        {
            90 => (new XPoint(destination.Left, destination.Bottom), destination.Height, destination.Width),
            180 => (new XPoint(destination.Right, destination.Bottom), destination.Width, destination.Height),
            _ => (new XPoint(destination.Right, destination.Top), destination.Height, destination.Width),
        };
        var state = gfx.Save();
        gfx.RotateAtTransform(-rotation, corner);
        gfx.DrawImage(image, new XRect(corner.X, corner.Y, width, height));
        gfx.Restore(state);
    }

    private static bool IsQuarterTurn(in Box b)
    {
        int rotation = NormalizeRotation(b.Rotation);
        return rotation == 90 || rotation == 270;
    }
}
