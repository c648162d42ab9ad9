/*
 * Tests the pure geometry helpers: snapping a moved box to a neighbour, hit-testing a form field's
 * chrome, nudging a mark under a turned view, and mapping a cropped picture into its frame at
 * every page rotation. Each test builds plain rectangles and affine matrices and checks the
 * resulting numbers, with no document involved.
 */
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Marks;
using Galvorix.Core.Pictures;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>The geometry rules the guides, hit tests, nudges and picture baking rest on.</summary>
public class CoreGeometryTests
{
    private static readonly RectD Page = new(0, 0, 600, 800);

    [Fact]
    public void SnapAlignsAMovedBoxWithANeighbourWithinTheThreshold()
    {
        // The moving box's left edge, 103, is 3 from the neighbour's 100, so it snaps by -3 on x;
        // on y it is 200 away and stays put.
        var other = new GuideElement(new RectD(100, 100, 50, 20));
        var moving = new GuideElement(new RectD(103, 300, 50, 20));

        GuideResult result = SmartGuides.Snap(moving, [other], Page, SmartGuides.SnapDistance);

        Assert.Equal(-3, result.Dx, 9);
        Assert.Equal(0, result.Dy, 9);
        Assert.Equal(GuideAxes.X, result.Snapped);
        Assert.NotEmpty(result.Segments);
    }

    [Fact]
    public void SnapLeavesABoxBeyondTheThresholdWhereItIs()
    {
        // The left, centre and right edges are each 10 apart (110 to 100, 135 to 125, 160 to 150),
        // beyond the snap distance, so nothing moves.
        var other = new GuideElement(new RectD(100, 100, 50, 20));
        var moving = new GuideElement(new RectD(110, 300, 50, 20));

        GuideResult result = SmartGuides.Snap(moving, [other], Page, SmartGuides.SnapDistance);

        Assert.Equal(GuideAxes.None, result.Snapped);
        Assert.Equal(0, result.Dx);
    }

    [Fact]
    public void FieldHitReachesPastTheHandleAndFallsBackToTheBody()
    {
        FieldChrome chrome = FieldReview.Chrome(new RectD(100, 100, 80, 20));

        // The start handle spans x 95..105; its reach adds 4 on each side.
        Assert.Equal(FieldHit.Start, FieldReview.Hit(92, 110, chrome));
        // The body spans y 100 to 120, so 120 still hits and 121 misses.
        Assert.Equal(FieldHit.Body, FieldReview.Hit(140, 120, chrome));
        Assert.Null(FieldReview.Hit(140, 121, chrome));
    }

    [Fact]
    public void NudgeUnderARotatedViewStepsAlongThePageAxis()
    {
        // A view turned a quarter: page +y shows as view +x.
        var pageToView = new Affine(0, 1, -1, 0, 40, 10);

        // A plain nudge is one unit and the flag makes it ten; in both cases the step lies along a
        // page axis, not along the view's.
        Assert.Equal(new PointD(0, -1), MarkNudge.PageDelta(NudgeArrow.Right, false, pageToView));
        Assert.Equal(new PointD(10, 0), MarkNudge.PageDelta(NudgeArrow.Up, true, pageToView));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    [InlineData(180)]
    [InlineData(270)]
    public void ACroppedPictureFillsItsFrameAtEveryPageRotation(int rotate)
    {
        var frame = new RectD(10, 20, 100, 50);
        var leftHalf = new RectD(0, 0, 0.5, 1);

        // The picture is 200 x 100 and only its left half is shown; whatever the rotation, the
        // matrix must map the unit square onto exactly the frame, to six places.
        Affine matrix = PictureBaker.ImageMatrix(frame, rotate, leftHalf, 200, 100);
        RectD placed = matrix.Apply(new RectD(0, 0, 1, 1));

        Assert.Equal(frame.MinX, placed.MinX, 6);
        Assert.Equal(frame.MinY, placed.MinY, 6);
        Assert.Equal(frame.MaxX, placed.MaxX, 6);
        Assert.Equal(frame.MaxY, placed.MaxY, 6);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void ACropTurnedWithItsPictureStillFramesTheSamePixels(int quarterTurns)
    {
        // A 4 x 2 picture, black but for a red pixel at (3, 0), cropped to its top-right quarter.
        var rgba = new byte[4 * 2 * 4];
        // Byte 12 is the first channel of pixel (3, 0), the only pixel inside the crop (0.75, 0,
        // 0.25, 0.5) of a 4 x 2 picture.
        rgba[3 * 4] = 255;
        var (turned, width, height) = GALVORIX.Services.Pdf.PageTurns.TurnedRgba(rgba, 4, 2, quarterTurns);
        var crop = GALVORIX.Services.Pdf.PageTurns.TurnedCrop(new RectD(0.75, 0, 0.25, 0.5), quarterTurns);

        // After the turn the picture is 2 x 4 and the crop has turned with it; the crop's top-left
        // corner, scaled by the new width and height, must index the same red byte.
        Assert.Equal(255, turned[((int)(crop.Y * height) * width + (int)(crop.X * width)) * 4]);
    }
}
