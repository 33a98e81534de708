/*
 * Produces evenly spaced ruler ticks for a linear axis. Subclasses provide the candidate step
 * sizes and the label text and width. FindFirstTick tries the steps and keeps the one whose labels
 * fill the most room without going past the available Screen length. GenerateTicks then walks from
 * the aligned first value by that step while values stay inside the limits. The result is cached
 * in ticks_ until Limits is assigned again.
 */
using System;
using System.Collections.Generic;

namespace Dravario.UI.Ruler
{
    public abstract class LinearGenerator : IGenerator
    {
        /// <summary>
        /// FindFirstTick scans these in array order and stops at the first step whose labels
        /// overflow, so the array is expected to run from coarse to fine.
        /// </summary>
        public abstract double[] Steps { get; }

        private Limits limits_ = new Limits();
        private Tick[]? ticks_;

        public abstract double MeasureLabel(int step_index, double value);
        abstract public string GenerateLabel(int step_index, double value);

        protected LinearGenerator()
        {
        }

        /// <summary>
        /// Assigning new limits drops the cached ticks, so the next Ticks read rebuilds them.
        /// </summary>
        public Limits Limits
        {
            get => limits_;

            set
            {
                limits_ = value;
                ticks_ = null;
            }
        }

        /// <summary>
        /// Built lazily on first read and reused after that; an invalid setup caches an empty
        /// array.
        /// </summary>
        public Tick[] Ticks
        {
            get
            {
                if (ticks_ != null) return ticks_;
                ticks_ = GenerateTicks();
                return ticks_;
            }
        }

        private Tick[] GenerateTicks()
        {
            FirstTick ft = FindFirstTick();
            if (!ft.IsValid) return Array.Empty<Tick>();
            return GenerateTicks(ft);
        }

        private Tick[] GenerateTicks(FirstTick ft)
        {
            Limits limits = Limits;
            // Screen positions are fractions of the axis, 0 at limits.Min and 1 at limits.Max.
            Utils.LinearCoordinateMapper mapper = new(limits.Min, limits.Max, 0, 1);
            // StepSign gives the step the direction of the axis, so values also advance on a range
            // that runs downward.
            double step = limits.StepSign * Steps[ft.StepIndex];
            double value = ft.Value;

            List<Tick> ticks = new();
            while (limits.IsInside(value))
            {
                Tick t = new()
                {
                    Domain = value,
                    Screen = mapper.Map(value),
                    Label = GenerateLabel(ft.StepIndex, value)
                };
                ticks.Add(t);
                value += step;
            }
            return ticks.ToArray();
        }

        protected class FirstTick
        {
            public int StepIndex = -1;
            public double Value = double.NaN;
            public bool IsValid => StepIndex >= 0 && !double.IsNaN(Value);
        }

        /// <summary>
        /// For each step that is finer than the span, this adds up the label sizes along the axis.
        /// It keeps the step with the largest total that still fits in limits.Screen, together with
        /// that step's aligned first value.
        /// </summary>
        private FirstTick FindFirstTick()
        {
            FirstTick result = new();
            Limits limits = Limits;
            double[] steps = Steps;
            if (!limits.IsValid) return result;

            double domain = Math.Abs(limits.Max - limits.Min);
            int step_start;
            for (step_start = 0; step_start < steps.Length; step_start++)
                if (steps[step_start] < domain) break;
            // If no step is smaller than the span, the result stays invalid and no ticks are
            // produced.
            if (step_start == steps.Length || steps[step_start] >= domain) return result;
            // Snaps Min down to a multiple of the step and returns it, or failing that its lower
            // or upper neighbour, whichever falls inside the limits. Example: Min 3.7 with step 2
            // gives 2; if 2 is outside, 0 and then 4 are tried.
            Func<double, double> align = step =>
            {
                double first = Math.Floor(limits.Min / step) * step;
                if (limits.IsInside(first)) return first;
                if (limits.IsInside(first - step)) return first - step;
                if (limits.IsInside(first + step)) return first + step;
                return double.NaN;
            };
            int best_step = -1;
            double best_value = double.NaN;
            double best_value_length = 0.0;
            for (int step_index = step_start; step_index < steps.Length; step_index++)
            {
                double step = limits.StepSign * steps[step_index];
                double first_value = align(step);
                if (double.IsNaN(first_value)) continue;
                double value = first_value;
                double value_length = 0.0;
                while (limits.IsInside(value))
                {
                    value_length += MeasureLabel(step_index, value);
                    if (value_length > limits.Screen) break;
                    value += step;
                }
                // A step whose labels overflow ends the search, because the finer steps after it
                // would place even more labels.
                if (value_length > limits.Screen) break;
                if (value_length > best_value_length)
                {
                    best_step = step_index;
                    best_value = first_value;
                    best_value_length = value_length;
                }
            }
            if (best_step > 0)
            {
                result.StepIndex = best_step;
                result.Value = best_value;
            }

            return result;
        }

    }
}
