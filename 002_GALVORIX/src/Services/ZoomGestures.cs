/*
 * Zoom arithmetic for pointer gestures: pinch and wheel input become zoom values clamped to
 * 0.25–6, and an Anchor records a point on a page so Land can compute scroll offsets that keep
 * that point under the same view position after zooming. WheelSteps keeps per-instance remainder
 * state, so each input source should use its own instance.
 */
using System;

namespace GALVORIX.Services
{
    public static class ZoomGestures
    {
        public const double MinZoom = 0.25;
        public const double MaxZoom = 6d;
        public const double WheelUnitsPerStep = 1d;
        public const double PixelsPerStep = 40d;
        public const double PinchApplyFraction = 0.02;

        public static double Clamp(double zoom)
        {
            return Math.Clamp(zoom, MinZoom, MaxZoom);
        }

        public static double Pinch(double startZoom, double scale)
        {
            // A non-finite, zero or negative scale keeps the start zoom, only clamped; e.g. start
            // 2, scale 0 gives 2.
            if (!double.IsFinite(scale) || scale <= 0d) return Clamp(startZoom);
            return Clamp(startZoom * scale);
        }

        public static bool PinchWorthApplying(double applied, double target)
        {
            // Relative change, e.g. applied 1.0, target 1.01 is 1% and is skipped; applied 0
            // returns false before dividing.
            return applied > 0d && Math.Abs(target - applied) / applied >= PinchApplyFraction;
        }

        /// <summary>
        /// Turns scroll deltas into whole zoom steps. Sub-unit deltas (some
        /// wheels, high-resolution precision devices) accumulate so slow turns
        /// still add up; opposite-direction input resets the pending remainder.
        /// </summary>
        public sealed class WheelSteps
        {
            private double _pending;

            /// <summary>
            /// Adds one gesture sample. <paramref name="pixelUnits"/> selects
            /// the precision divisor; notch-based pointers leave it false.
            /// </summary>
            public int Add(double dy, bool pixelUnits)
            {
                if (!double.IsFinite(dy) || dy == 0d) return 0;
                double divisor = pixelUnits ? PixelsPerStep : ZoomGestures.WheelUnitsPerStep;
                // A reversal drops the leftover from the other direction, so it can't cancel new
                // input.
                if (_pending != 0d && Math.Sign(dy) != Math.Sign(_pending)) _pending = 0d;
                _pending += dy;
                // The cast truncates toward zero: pixel units with pending 30 plus dy 25 give
                // 55/40 = 1 step, leaving 15; the step is returned negated.
                int wholeUnits = (int)(_pending / divisor);
                _pending -= wholeUnits * divisor;
                return -wholeUnits;
            }

            public void Reset() => _pending = 0d;
        }

        public readonly record struct Anchor(int Page, double Fx, double Fy, double ViewX, double ViewY);

        public static Anchor? OnPages(Anchor anchor, int pageCount)
        {
            if (pageCount <= 0) return null;
            // An anchor past the last page moves to the bottom edge (Fy 1) of the last page.
            return anchor.Page < pageCount
                ? anchor
                : anchor with { Page = pageCount - 1, Fy = 1d };
        }

        public static (double Y, double X) Land(
            Anchor anchor, double slotTop, double slotWidth, double slotHeight,
            double frameX, double verticalUpper, double verticalPage,
            double horizontalUpper, double horizontalPage)
        {
            // E.g. slotTop 1000, Fy 0.5, slotHeight 800, ViewY 300 gives 1100; Max(0) keeps the
            // clamp range valid when content is smaller than the view.
            double y = slotTop + anchor.Fy * slotHeight - anchor.ViewY;
            double x = frameX + anchor.Fx * slotWidth - anchor.ViewX;
            return (
                Math.Clamp(y, 0d, Math.Max(0d, verticalUpper - verticalPage)),
                Math.Clamp(x, 0d, Math.Max(0d, horizontalUpper - horizontalPage)));
        }
    }
}
