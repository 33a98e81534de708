/*
 * Describes an x-range between two markers, each with its own Moved and Committed events.
 * PlotOverlayCanvas turns those into this region's Changed and Committed events through the
 * internal Raise methods. The two X values need no particular order.
 */
using System;

namespace Dravario.UI.PlotInteraction
{
    public class XRoiOverlay : IPlotOverlay
    {
        public string Id { get; }

        // left and right markers (X positions)
        public XMarkerOverlay X0 { get; set; }
        public XMarkerOverlay X1 { get; set; }

        // appearance
        public string EdgeColor { get; set; } = "#E52721";
        public string FillColor { get; set; } = "#40E52721";
        public double HitboxPx { get; set; } = 20;

        // region-level event is still useful (e.g. good to update readouts)
        public event Action<XRoiOverlay>? Changed;
        public event Action<XRoiOverlay>? Committed;
        internal void RaiseChanged() => Changed?.Invoke(this);
        internal void RaiseCommitted() => Committed?.Invoke(this);

        public XRoiOverlay(string id, double x0, double x1)
        {
            Id = id;
            // The edge markers get empty ids; the canvas keys their controls by this region's Id
            // plus a suffix.
            X0 = new XMarkerOverlay("", x0);
            X1 = new XMarkerOverlay("", x1);
        }
    }
}
