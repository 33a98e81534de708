using System;
using System.Collections.Generic;

namespace Dravario.UI.Plot
{
    public static class PlotHelper
    {
        /// <summary>
        /// The lowest and highest Y of the points whose X lies in xMin..xMax, over all items;
        /// (0, 1) when there are none.
        /// </summary>
        public static (double min, double max) GetMinMaxYInXScope(IList<PlotItem>? items, double xMin, double xMax)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            if (items != null)
            {
                foreach (PlotItem item in items)
                {
                    foreach (PlotPoint p in item.Points)
                    {
                        if (p.X < xMin || p.X > xMax || !double.IsFinite(p.Y)) continue;
                        min = Math.Min(min, p.Y);
                        max = Math.Max(max, p.Y);
                    }
                }
            }
            if (min > max) return (0.0, 1.0);
            return (min, max);
        }
    }
}
