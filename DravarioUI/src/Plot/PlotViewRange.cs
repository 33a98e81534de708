/*
 * An immutable axis range in data units, optionally logarithmic. It builds coordinate mappers in
 * both directions between that range and a pixel span. Zoom and Pan work in normalized view space,
 * where 0 is Min and 1 is Max. They turn the result back into data units with the domain mapper
 * and then pass it through Enforce. Enforce applies the optional PanZoomConstraints: it can widen
 * a range to MinDelta and clamp or shift it into LowerMin and UpperMax.
 */
using System;
using System.Diagnostics;

using Dravario.UI.Utils;

namespace Dravario.UI.Plot
{
    [DebuggerDisplay("{ToString(),nq}")]
    public readonly struct PlotViewRange
    {
        public readonly double Min;
        public readonly double Max;
        public readonly bool Log;

        public override string ToString()
        {
            return $"{Min}...{Max} {(Log ? "Log" : "")}";
        }

        public PlotViewRange()
            : this(0, 1, false, 1e-11) { }

        /// <summary>
        /// On a log range both ends are raised to at least clipLog, which keeps zero and negative
        /// values out of the logarithmic mappers. Linear ranges keep their values as given.
        /// </summary>
        public PlotViewRange(double min, double max, bool log = false, double clipLog = 1e-11)
        {
            Min = log ? Math.Max(clipLog, min) : min;
            Max = log ? Math.Max(clipLog, max) : max;
            Log = log;
        }

        /// <summary>
        /// Maps data Min to pixel 0 and Max to screen_size; the Reverse variant swaps the pixel
        /// ends.
        /// </summary>
        public ICoordinateMapper MapToScreen(int screen_size)
        {
            if (Log)
                return new LogCoordinateMapper(Min, Max, 0, screen_size);
            return new LinearCoordinateMapper(Min, Max, 0, screen_size);
        }

        public ICoordinateMapper MapToScreenReverse(int screen_size)
        {
            if (Log)
                return new LogCoordinateMapper(Min, Max, screen_size, 0);
            return new LinearCoordinateMapper(Min, Max, screen_size, 0);
        }

        /// <summary>
        /// The inverse of MapToScreen: pixel 0..screen_size goes back to Min..Max. Log ranges use
        /// the exponential mapper.
        /// </summary>
        public ICoordinateMapper MapToDomain(int screen_size)
        {
            if (Log)
                return new ExpCoordinateMapper(0, screen_size, Min, Max);
            return new LinearCoordinateMapper(0, screen_size, Min, Max);
        }

        public ICoordinateMapper MapToDomainReverse(int screen_size)
        {
            if (Log)
                return new ExpCoordinateMapper(screen_size, 0, Min, Max);
            return new LinearCoordinateMapper(screen_size, 0, Min, Max);
        }

        public static PlotViewRange Linear(double min, double max)
        {
            return new PlotViewRange(min, max, false, 1e-11);
        }

        public static PlotViewRange Logarithmic(double min, double max)
        {
            return new PlotViewRange(min, max, true, 1e-11);
        }

        /// <summary>
        /// at is the relative position in the view that stays fixed, clamped to 0..1. factor is the
        /// new width as a fraction of the old one; its sign is dropped and it has a floor of 1e-5.
        /// Example on 0..100 with at 0.25 and factor 0.5: normalMin is 0.125 and normalMax 0.625,
        /// giving 12.5..62.5. The value 25 still sits at (25 - 12.5) / 50 = 0.25.
        /// </summary>
        public PlotViewRange Zoom(double at, double factor, PanZoomConstraints? constraints = null)
        {
            if (constraints == null) constraints = new PanZoomConstraints();
            factor = Math.Max(1e-5, Math.Abs(factor));
            at = Math.Max(0.0, Math.Min(at, 1.0));
            double normalMin = (1.0 - factor) * at;
            double normalMax = normalMin + factor;
            if (Log)
            {
                ExpCoordinateMapper toDomain = new(0, 1, Min, Max);
                double minValue = toDomain.Map(normalMin);
                double maxValue = toDomain.Map(normalMax);
                var range = new PlotViewRange(minValue, maxValue, true, 1e-11);
                return EnforceZoom(range, constraints, at);
            }
            else
            {
                LinearCoordinateMapper toDomain = new(0, 1, Min, Max);
                double minValue = toDomain.Map(normalMin);
                double maxValue = toDomain.Map(normalMax);
                var range = new PlotViewRange(minValue, maxValue, false, 1e-11);
                return EnforceZoom(range, constraints, at);
            }
        }

        /// <summary>
        /// delta is the shift in fractions of the current view. With delta 0.1, a linear range
        /// 0..100 becomes 10..110 at the same width.
        /// </summary>
        public PlotViewRange Pan(double delta, PanZoomConstraints constraints = null)
        {
            if (constraints == null) constraints = new PanZoomConstraints();
            if (Log)
            {
                ExpCoordinateMapper toDomain = new(0, 1, Min, Max);
                double minValue = toDomain.Map(delta);
                double maxValue = toDomain.Map(delta + 1.0);
                var range = new PlotViewRange(minValue, maxValue, true, 1e-11);
                return EnforcePan(range, constraints);
            }
            else
            {
                LinearCoordinateMapper toDomain = new(0, 1, Min, Max);
                double minValue = toDomain.Map(delta);
                double maxValue = toDomain.Map(delta + 1.0);
                var range = new PlotViewRange(minValue, maxValue, false, 1e-11);
                return EnforcePan(range, constraints);
            }
        }

        /// <summary>
        /// Applies the constraints in a fixed order: MinDelta first, then LowerMin and UpperMax.
        /// preserveDelta controls whether a clamp on one side shifts the whole range or only moves
        /// that edge.
        /// </summary>
        private static PlotViewRange Enforce(PlotViewRange newRange, PanZoomConstraints constraints,
            bool preserveDelta = false, double relativeRatio = 0.5)
        {
            double oldDelta = newRange.Max - newRange.Min;
            bool setMin = false;
            bool setMax = false;
            double min = newRange.Min;
            double max = newRange.Max;
            // MinDelta
            if (!preserveDelta && constraints.MinDelta != null && oldDelta < constraints.MinDelta)
            {
                // The range is widened around the point at relativeRatio of its width. Example:
                // 10..10.5 with MinDelta 2 and ratio 0.25 has its center at 10.125 and becomes
                // 9.625..11.625. After that the width is kept, so a later clamp shifts the range
                // instead of shrinking it back.
                double center = relativeRatio * (newRange.Max - newRange.Min) + newRange.Min;
                double beforeCenter = relativeRatio * (double)constraints.MinDelta;
                double afterCenter = (1.0 - relativeRatio) * (double)constraints.MinDelta;
                newRange = new PlotViewRange(center - beforeCenter, center + afterCenter, newRange.Log);
                preserveDelta = true;
                oldDelta = (double)constraints.MinDelta;
            }
            // LowerMin
            if (constraints.LowerMin != null)
            {
                min = Math.Max(newRange.Min, (double)constraints.LowerMin);
                if (min != newRange.Min) setMin = true;
            }
            // UpperMax
            if (constraints.UpperMax != null)
            {
                max = Math.Min(newRange.Max, (double)constraints.UpperMax);
                if (max != newRange.Max) setMax = true;
            }
            // min > max if LowerMin > UpperMax
            if (setMin && setMax) return new PlotViewRange(min, max, newRange.Log);
            if (setMin)
            {
                // Example: LowerMin 0 on -5..15 with the width kept gives 0..20. Without
                // preserveDelta it gives 0..15.
                if (preserveDelta) max = min + oldDelta;
                return new PlotViewRange(min, max, newRange.Log);
            }
            if (setMax)
            {
                if (preserveDelta) min = max - oldDelta;
                return new PlotViewRange(min, max, newRange.Log);
            }
            return newRange;
        }

        /// <summary>
        /// Panning never changes the width, so a clamp against a limit moves the whole view.
        /// </summary>
        public static PlotViewRange EnforcePan(PlotViewRange newRange, PanZoomConstraints constraints)
        {
            return Enforce(newRange, constraints, true);
        }

        /// <summary>
        /// Zooming may widen a too-narrow range to MinDelta around relativeRatio before the limits
        /// are applied.
        /// </summary>
        public static PlotViewRange EnforceZoom(PlotViewRange newRange, PanZoomConstraints constraints, double relativeRatio)
        {
            return Enforce(newRange, constraints, false, relativeRatio);
        }
    }
}
