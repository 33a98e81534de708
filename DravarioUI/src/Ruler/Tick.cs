/*
 * A single ruler mark: its data value, its position along the axis, and an optional label. Any
 * non-empty label makes the tick major.
 */
using System;

namespace Dravario.UI.Ruler
{
    public class Tick
    {
        public double Domain = double.NaN;
        public double Screen = double.NaN;
        public string Label = string.Empty;

        public bool IsMajor => Label.Length > 0;
        public bool IsMinor => Label.Length == 0;
        /// <summary>
        /// A tick is usable only when both its data value and its screen position are finite.
        /// </summary>
        public bool IsValid => !double.IsNaN(Domain) && !double.IsInfinity(Domain)
            && !double.IsNaN(Screen) && !double.IsInfinity(Screen);

        public Tick()
        {
        }

        public Tick(double domain, double screen) : this(domain, screen, String.Empty)
        {
        }

        public Tick(double domain, double screen, string label)
        {
            Domain = domain;
            Screen = screen;
            Label = label;
        }

    }

}
