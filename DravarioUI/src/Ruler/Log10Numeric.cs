/*
 * Builds ruler ticks for a base-10 logarithmic axis. Major ticks go on each power of ten inside
 * the limits and carry labels. Minor ticks go on the multiples 2 to 9 of each decade and have no
 * label. The two sets are merged and sorted by screen position. The result is cached until Limits
 * is assigned again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dravario.UI.Ruler
{
    public class Log10Numeric : IGenerator
    {
        private Limits limits_ = new();
        private Tick[]? ticks_ = null;
        private bool use_superscript_ = false;

        public Tick[] Ticks
        {
            get
            {
                if (ticks_ != null) return ticks_;
                ticks_ = GenerateTicks();
                return ticks_;
            }
        }

        public Limits Limits
        {
            get => limits_;

            set
            {
                limits_ = value;
                ticks_ = null;
            }
        }

        public Log10Numeric()
        {
        }

        public Log10Numeric(bool use_superscript)
        {
            use_superscript_ = use_superscript;
        }

        private Tick[] GenerateTicks()
        {
            // Logarithms need positive limits, so a range touching zero or below produces no
            // ticks.
            if (limits_.Min <= 0.0 || limits_.Max <= 0.0) return Array.Empty<Tick>();

            // Starts from the power of ten at or below Min and steps up by decades. A descending
            // axis starts from the power at or above Min and steps down by 0.1.
            double exp_label = Math.Floor(Math.Log10(limits_.Min));
            double exp_mul = 10.0;
            if (limits_.StepSign < 0)
            {
                exp_label = Math.Ceiling(Math.Log10(limits_.Min));
                exp_mul = 0.1;
            }
            double value = Math.Pow(10.0, exp_label);
            // Example: limits 3..500 give exp_label 0. Value 1 is outside, so this moves one
            // decade to 10, and the majors become 10 and 100.
            if (!limits_.IsInside(value)) value *= exp_mul;
            double major_value = value;

            List<Tick> major_ticks = new();
            Utils.LogCoordinateMapper mapper = new(limits_.Min, limits_.Max, 0, 1);
            while (limits_.IsInside(value))
            {
                Tick t = new()
                {
                    Domain = value,
                    Screen = mapper.Map(value),
                    Label = RenderLabel(value)
                };
                major_ticks.Add(t);
                value *= exp_mul;
            }

            List<Tick> minor_ticks = new();
            value = major_value;
            // Runs one decade more than there are majors, so the multiples above the last major
            // are included. With majors 10 and 100 it checks 20..90, 200..900 and 2000..9000,
            // keeping those inside the limits.
            for (int i = 0; i < major_ticks.Count + 1; i++)
            {
                for (int j = 2; j <= 9; j++)
                {
                    if (limits_.IsInside(j * value))
                    {
                        Tick t = new()
                        {
                            Domain = j * value,
                            Screen = mapper.Map(j * value),
                        };
                        minor_ticks.Add(t);
                    }
                }
                value *= exp_mul;
            }

            Tick[] ticks = new Tick[major_ticks.Count + minor_ticks.Count];
            major_ticks.CopyTo(ticks, 0);
            minor_ticks.CopyTo(ticks, major_ticks.Count);
            // Majors and minors are interleaved by screen fraction from the log mapper.
            Array.Sort(ticks, (Tick a, Tick b) =>
            {
                return a.Screen > b.Screen ? 1 : -1;
            });
            return ticks;
        }

        private string RenderLabel(double x)
        {
            // Superscript mode writes powers as "10^" plus the exponent with no decimals. 0.1, 1
            // and 10 are written out in full, matched with a small tolerance.
            if (use_superscript_)
            {
                if (InRange(0.09999, 0.10001, x)) return "0.1";
                if (InRange(0.9999, 1.0001, x)) return "1";
                if (InRange(9.999, 10.001, x)) return "10";
                return "10^" + ToFixed(Math.Log10(x));
            }

            double exp = Math.Log10(x);
            // A negative exponent becomes the decimal count, so 0.01 (exponent -2) is written
            // "0.01". Values of 1 and above get no decimals, with invariant group separators.
            if (exp < 0.0) return ToFixed(x, -(int)exp);
            return ToFixed(x);
        }

        private static string ToFixed(double x, int decimals = 0)
            => x.ToString("N" + decimals.ToString(), CultureInfo.InvariantCulture);

        /// <summary>
        /// The bounds may be given in either order and are widened by 1e-10 on both sides.
        /// </summary>
        private static bool InRange(double min, double max, double x)
        {
            double N = 1e-10;
            if (min < max) return (min - N) <= x && x <= (max + N);
            return (max - N) <= x && x <= (min + N);
        }
    }
}
