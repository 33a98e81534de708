/*
 * Holds one vertical marker's domain X and its look for PlotOverlayCanvas. The X setter raises
 * Moved only when the value actually changes. Committed comes through RaiseCommitted when the
 * canvas ends a drag. The constructor sets the field directly, so no Moved fires.
 */
using System;

namespace Dravario.UI.PlotInteraction
{
    public class XMarkerOverlay : IPlotOverlay
    {
        private double _x;

        public string Id { get; }
        public double X 
        { 
            get => _x;
            set { if (_x != value) { _x = value; Moved?.Invoke(this); } }
        }

        public string Color { get; set; } = "#E52721";
        public double HitboxPx { get; set; } = 14;
        public double StrokePx { get; set; } = 2;
        public double DotPx { get; set; } = 14;


        public event Action<XMarkerOverlay>? Moved;
        public event Action<XMarkerOverlay>? Committed;

        internal void RaiseCommitted() => Committed?.Invoke(this);

        public XMarkerOverlay(string id, double x)
        {
            Id = id;
            _x = x;
        }
    }
}
