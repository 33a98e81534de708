/*
 * Holds one plotted series: its points, color, drawing style, stroke width, label and per-axis
 * view ranges, which the drawing code uses to turn points into pixels.
 */
using System;
using System.Collections.Generic;

using Dravario.Runtime.Colors;

namespace Dravario.UI.Plot
{
    public class PlotItem
    {
        public IList<PlotPoint> Points { get; set; } = Array.Empty<PlotPoint>();
        public ArgbColor Color = (ArgbColor)"#000";
        public PlotItemStyle Style = PlotItemStyle.Polyline;
        public double StrokeWidth = 1.0;

        // initial view-range per-axis
        public PlotViewRange XRange { get; set; } = new();
        public PlotViewRange YRange { get; set; } = new();
        public double XMin { get; set; } = 0;
        public double XMax { get; set; } = 0;
        public double YMin { get; set; } = 0;
        public double YMax { get; set; } = 0;
        public string Label { get; set; } = "";

        /// <summary>
        /// Gives the color in string form through ArgbColor's string conversion.
        /// </summary>
        public string ColorProp => (string)Color;
    }
}
