/*
 * Draws plot series onto an Avalonia drawing context as straight line segments. Each item gets its
 * own X and Y mappers from its view ranges. Its style picks how points are joined: a connected
 * polyline, a staircase, or separate two-point segments. Every point passes through ClipPoint
 * before drawing, so NaN and infinite mapped coordinates become finite pixel values.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Media;

using Dravario.UI.Utils;

namespace Dravario.UI.Plot
{
    public static class PlotItemExtension
    {
        /// <summary>
        /// Items are drawn in enumeration order, so later items paint over earlier ones.
        /// </summary>
        public static void DrawPlotItems(this DrawingContext ctx, IEnumerable<PlotItem> items, IntSize size)
        {
            foreach (PlotItem item in items)
                ctx.DrawPlotItem(item, size);
        }

        public static void DrawPlotItem(this DrawingContext ctx, PlotItem item, IntSize size)
        {
            ICoordinateMapper xmap = item.XRange.MapToScreen(size.Width);
            // Y uses the reversed mapper, so the range Min lands at the bottom pixel row
            // (size.Height) and Max at the top (0).
            ICoordinateMapper ymap = item.YRange.MapToScreenReverse(size.Height);
            var pen = new Pen(item.Color.Value, item.StrokeWidth).ToImmutable();

            IList<PlotPoint> data = item.Points;
            int n = item.Points.Count;
            // An empty series draws nothing; this return also keeps the data[0] reads below from
            // failing.
            if (n == 0) return;
            switch (item.Style)
            {
                case PlotItemStyle.Polyline:
                    {
                        Avalonia.Point prev_pt = ClipPoint(size, xmap.Map(data[0].X), ymap.Map(data[0].Y));
                        Avalonia.Point pt;
                        for (int i = 1; i < n; i++)
                        {
                            pt = ClipPoint(size, xmap.Map(data[i].X), ymap.Map(data[i].Y));
                            // Each point is joined to the one before it, so n points give n - 1
                            // segments.
                            ctx.DrawLine(pen, prev_pt, pt);
                            prev_pt = pt;
                        }
                    }
                    break;

                case PlotItemStyle.Stairs:
                    {
                        Avalonia.Point prev_pt = ClipPoint(size, xmap.Map(data[0].X), ymap.Map(data[0].Y));
                        Avalonia.Point pt;
                        // hstep is the mean pixel distance between samples, taken over the whole
                        // span so that two samples at one X cannot make it 0.
                        double hstep = n > 1 ? Math.Abs(xmap.Map(data[0].X) - xmap.Map(data[n - 1].X)) / (n - 1) : double.PositiveInfinity;
                        // advanced very fast rendering on very dense data
                        if (n > 1000 && hstep < 0.1)
                        {
                            // Example: 2001 samples spread over 100 pixels give hstep 0.05 and
                            // step 20, so each outer pass folds 20 samples into one vertical
                            // stroke at the first sample's X, from their smallest mapped Y to
                            // their largest.
                            int step = (int)Math.Floor(1.0 / hstep);
                            for (int i = 0; i < n - 1; i += step)
                            {
                                double yb, ya;
                                yb = ya = ymap.Map(data[i].Y);
                                int j;
                                for (j = i; j < Math.Min(n - 1, i + step); j++)
                                {
                                    double ymapped = ymap.Map(data[j].Y);
                                    yb = Math.Min(yb, ymapped);
                                    ya = Math.Max(ya, ymapped);
                                }
                                double xmapped = xmap.Map(data[i].X);
                                // The path goes to the low end of the stroke first and then to the
                                // high end, so the connector from the previous stroke stays part
                                // of one continuous path.
                                pt = ClipPoint(size, xmapped, yb);
                                ctx.DrawLine(pen, prev_pt, pt);
                                prev_pt = pt;

                                pt = ClipPoint(size, xmapped, ya);
                                ctx.DrawLine(pen, prev_pt, pt);
                                prev_pt = pt;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < n - 1; i++)
                            {
                                // Each stair is a horizontal run at the current sample's Y out to
                                // the next sample's X, then a vertical rise to the next sample's
                                // Y.
                                pt = ClipPoint(size, xmap.Map(data[i + 1].X), ymap.Map(data[i].Y));
                                ctx.DrawLine(pen, prev_pt, pt);
                                prev_pt = pt;

                                pt = ClipPoint(size, xmap.Map(data[i + 1].X), ymap.Map(data[i + 1].Y));
                                ctx.DrawLine(pen, prev_pt, pt);
                                prev_pt = pt;
                            }
                        }
                    }
                    break;

                default:
                    // Points are read in pairs (0-1, 2-3, …), and each pair is a separate segment.
                    // A last unpaired point is skipped.
                    for (int i = 0; i + 1 < n; i += 2)
                    {
                        Avalonia.Point prev_pt = ClipPoint(size, xmap.Map(data[i + 0].X), ymap.Map(data[i + 0].Y));
                        Avalonia.Point pt = ClipPoint(size, xmap.Map(data[i + 1].X), ymap.Map(data[i + 1].Y));
                        ctx.DrawLine(pen, prev_pt, pt);
                    }
                    break;
            }
        }

        /// <summary>
        /// Finite coordinates pass through unchanged, even if they lie far off screen. NaN becomes
        /// 0. Minus infinity becomes -1 and plus infinity becomes max + 1, which puts those points
        /// one pixel outside the drawing area.
        /// </summary>
        private static Avalonia.Point ClipPoint(IntSize size, double x, double y)
        {
            var clip = (double value, int max) =>
            {
                if (double.IsNaN(value)) return 0;
                if (double.IsNegativeInfinity(value)) return -1;
                if (double.IsPositiveInfinity(value)) return max + 1;
                return value;
            };
            return new Avalonia.Point(clip(x, size.Width), clip(y, size.Height));
        }

    }
}
