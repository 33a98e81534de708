/*
 * Linear ruler generators built on a fixed table of step sizes of the form 5, 2 and 1 times a
 * power of ten. The horizontal and vertical variants differ only in how label size is measured
 * against the available length.
 */
using System;
using System.Linq;

namespace Dravario.UI.Ruler
{
    public abstract class LinearNumeric : LinearGenerator
    {
        /// <summary>
        /// Here the two bounds have different signs, so n becomes 24 + 1 = 25. That gives 75 steps
        /// descending from 5e15 to 1e-9.
        /// </summary>
        private static readonly double[] LinearSteps = GenSteps(-9, 15);

        private readonly double[] steps_;

        private static double[] GenSteps(int ordersOfMStart, int ordersOfMStop)
        {
            int n = ordersOfMStop - ordersOfMStart;
            if (Math.Sign(ordersOfMStop) != Math.Sign(ordersOfMStart)) n++;
            double[] steps = new double[n * 3];
            for (int i = 0; i < n; i++)
            {
                int order = ordersOfMStop - i;
                steps[i * 3 + 0] = 5.0 * Math.Pow(10.0, order);
                steps[i * 3 + 1] = 2.0 * Math.Pow(10.0, order);
                steps[i * 3 + 2] = 1.0 * Math.Pow(10.0, order);
            }
            return steps;
        }

        public override double[] Steps => steps_;

        public LinearNumeric() : this(LinearSteps.Last())
        {
        }

        public LinearNumeric(double min_step)
        {
            // Steps finer than min_step are dropped. The default passes the table's last and
            // smallest entry, so every step is kept.
            steps_ = LinearSteps.Where(x => x >= min_step).ToArray();
        }

        public override string GenerateLabel(int step_index, double value)
        {
            double step = steps_[step_index];
            // The decimal count follows the step: a step of 0.2 or 0.5 gives one decimal, and 0.02
            // or 0.05 gives two. Steps such as 0.1 and 0.01 fall outside these open bounds and use
            // the plain number format.
            if (0.09 < step && step < 0.6) return $"{value:0.0}";
            if (0.009 < step && step < 0.06) return $"{value:0.00}";
            if (0.0009 < step && step < 0.006) return $"{value:0.000}";
            return $"{value}";
        }
    }

    public class LinearNumericH : LinearNumeric
    {
        public LinearNumericH()
        {
        }

        public LinearNumericH(double min_step) : base(min_step)
        {
        }

        public override double MeasureLabel(int step_index, double value)
        {
            // Label size is the character count, so Screen is compared against total label
            // characters.
            return GenerateLabel(step_index, value).Length;
        }
    }

    public class LinearNumericV : LinearNumeric
    {
        public LinearNumericV()
        {
        }

        public LinearNumericV(double min_step) : base(min_step)
        {
        }

        public override double MeasureLabel(int step_index, double value)
        {
            // Every label counts as 1, so Screen works as a maximum number of labels.
            return 1.0;
        }
    }
}
