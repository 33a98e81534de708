using System;

namespace Dravario.UI.Ruler
{
    /// <summary>
    /// The domain range ticks are made for, and the screen length their labels may fill (in the
    /// generator's own label units). Max may lie below Min for a reversed axis.
    /// </summary>
    public class Limits
    {
        public double Min = 0.0;
        public double Max = 1.0;
        public double Screen = 0.0;

        /// <summary>
        /// The direction from Min towards Max: -1 when Max lies below Min, else 1.
        /// </summary>
        public double StepSign => Max < Min ? -1.0 : 1.0;

        public bool IsValid => double.IsFinite(Min) && double.IsFinite(Max) && Min != Max && Screen > 0.0;

        public bool IsInside(double value)
            => Math.Min(Min, Max) <= value && value <= Math.Max(Min, Max);
    }
}
