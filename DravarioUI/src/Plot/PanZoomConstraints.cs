namespace Dravario.UI.Plot
{
    /// <summary>
    /// Null fields mean that limit is not applied.
    /// </summary>
    public class PanZoomConstraints
    {
        public double? LowerMin;
        public double? UpperMax;
        /// <summary>
        /// Smallest allowed width of the visible range when zooming.
        /// </summary>
        public double? MinDelta;

        public PanZoomConstraints(double low, double high, double zoom)
        {
            LowerMin = low;
            UpperMax = high;
            MinDelta = zoom;
        }

        public PanZoomConstraints()
        {
        }

        /// <summary>
        /// No limits at all; a new instance each time, since the fields can be changed.
        /// </summary>
        public static PanZoomConstraints None => new();
    }
}
