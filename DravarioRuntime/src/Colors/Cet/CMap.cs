/*
 * Builds a colour map as an array of Lab colours from a few control colours. Each channel is
 * sampled separately with the open or periodic B-spline. If equalization is on, Equalize resamples
 * the line three times so weighted colour differences between neighbours even out, and only then,
 * when sigma is positive, each channel is Gaussian-smoothed. Equalize, CalcDeltaE and CumSum work
 * on the shared _line array, which each pass replaces entry by entry.
 */
using Dravario.Runtime.Numerics;
using System.Collections;

namespace Dravario.Runtime.Colors.Cet
{
    public class CMap
    {
        readonly LabColorF[] _line = [];

        /// <summary>
        /// Returns the stored array itself, so a caller writing into it changes this map.
        /// </summary>
        public LabColorF[] Line => _line;

        /// <summary>
        /// Wraps the given array without copying it.
        /// </summary>
        public CMap(LabColorF[] line)
        {
            _line = line;
        }

        /// <summary>
        /// Maps the options onto the main constructor; only the fields listed here are passed on.
        /// </summary>
        public CMap(CMapOptions opts)
            : this(opts.ColorPoints, opts.NumColors, opts.Equalize, opts.SplineOrder,
                opts.EqualizeWeightL, opts.EqualizeWeightA, opts.EqualizeWeightB,
                opts.Circular, opts.Smooth)
        {
        }

        public CMap(IEnumerable<LabColorF> colpts, int n = 256, bool equalize = true,
            int splineOrder = 3, double wL = 1.0, double wA = 0.0, double wB = 0.0,
            bool cyclic = false, double sigma = 0.0)
        {
            int numColorPoints = colpts.Count();
            double step = (double)(n - 1) / (numColorPoints - 1);
            double[] x = [.. colpts.Select((c, i) => step*i)];
            // spline
            {
                // Open curves use the clamped spline and cyclic ones the periodic spline; each
                // returns n samples per channel.
                Func<double[], int, int, double[]> bspline = cyclic switch
                {
                    false => BSplines.BBSpline,
                    true => BSplines.PBSpline
                };
                var yl = bspline([.. colpts.Select((c) => (c.L))], splineOrder, n);
                var ya = bspline([.. colpts.Select((c) => (c.A))], splineOrder, n);
                var yb = bspline([.. colpts.Select((c) => (c.B))], splineOrder, n);
                _line = new LabColorF[n];
                for (int i = 0; i < n; ++i)
                {
                    _line[i] = new LabColorF(yl[i], ya[i], yb[i]);
                }
            }

            // equalize
            if (equalize)
            {
                // Runs three equalization passes with the CIE76 formula.
                Equalize(3, wL, wA, wB);
                // Smoothing sits inside the equalize branch, so it never runs when equalize is
                // false.
                if (sigma > 0)
                {
                    var ss = Smooth([.. _line.Select((c) => (c.L))], sigma, cyclic);
                    var a = Smooth([.. _line.Select((c) => (c.A))], sigma, cyclic);
                    var b = Smooth([.. _line.Select((c) => (c.B))], sigma, cyclic);
                    for (int i = 0; i < n; ++i)
                    {
                        _line[i] = new LabColorF(ss[i], a[i], b[i]);
                    }
                }
            }
        }

        public ArraySegment<double> Smooth(double[] x, double sigma, bool cyclic)
        {
            // Kernel length is ceil(6·sigma), forced odd by the |1; e.g. sigma 1 gives 7, sigma
            // 1.5 gives 9.
            int k = (int)Math.Ceiling(6 * sigma) | 1;
            var kernel = MathX.GaussianKernel(sigma, k);
            if (cyclic)
            {
                // Three back-to-back copies let the kernel see wrapped neighbours at both ends;
                // only the middle copy is returned.
                var temp = new double[3 * x.Length];
                Array.Copy(x, 0, temp, 0, x.Length);
                Array.Copy(x, 0, temp, x.Length, x.Length);
                Array.Copy(x, 0, temp, 2 * x.Length, x.Length);
                var ss = MathX.Convolve1D(temp, kernel, ConvolutionMode.Same);
                return new ArraySegment<double>(ss, x.Length, x.Length);
            }

            // Pads w = ceil(3·sigma) samples on each side by extending the first and last slopes;
            // e.g. x[0] = 10, x[1] = 12, w = 2 gives left pads 6 and 8. This needs at least two
            // samples.
            int w = (int)Math.Ceiling(3 * sigma);
            var temp1 = new double[x.Length + 2 * w];
            Array.Copy(x, 0, temp1, w, x.Length);
            for (int i = 0; i < w; ++i)
            {
                temp1[w - i - 1] = -(i + 1) * (x[1] - x[0]) + x[0];
                temp1[w + i + x.Length] = (i + 1) * (x[x.Length - 1] - x[x.Length - 2]) + x[x.Length - 1];
            }
            var ss1 = MathX.Convolve1D(temp1, kernel, ConvolutionMode.Same);
            // The segment views the convolved buffer past the left padding without copying.
            return new ArraySegment<double>(ss1, w, x.Length);
        }

        public void Equalize(int iterations, double wL = 1.0, double wA = 0.0, double wB = 0.0)
        {
            for (int i = 0; i < iterations; ++i)
            {
                Equalize(wL, wA, wB, CMapDeltaEFormula.CIE76);
            }
        }

        /// <summary>
        /// One pass: dE measures the step around each sample, and cum turns it into a running
        /// distance. Targets are spaced evenly between cum's ends, q inverts cum to a fractional
        /// index y, and each channel is linearly resampled at y. E.g. dE [1,2,3] gives cum [1,3,6],
        /// targets [1,3.5,6] and y [0, 1.1667, 2], keeping both ends fixed.
        /// </summary>
        public void Equalize(double wL = 1.0, double wA = 0.0, double wB = 0.0, CMapDeltaEFormula cMapDeltaE = CMapDeltaEFormula.CIE76)
        {
            int n = _line.Length;
            var dE = CalcDeltaE(_line, cMapDeltaE, wL, wA, wB);
            for (int i = 0; i < n; ++i)
            {
                // The 0.001 floor keeps cum strictly increasing so it can be inverted; interior
                // values are halved because they span two steps.
                dE[i] = Math.Max(dE[i], 0.001);
                if (0 < i && i < n - 1)
                {
                    dE[i] *= 0.5;
                }
            }
            var cum = CumSum(dE);
            var line = new double[cum.Length];
            double m = (cum[cum.Length - 1] - cum[0]) / (n - 1);
            for (int i = 0; i < n; ++i)
            {
                line[i] = i * m + cum[0];
            }
            var x = new double[n];
            for (int i = 0; i < n; ++i)
            {
                x[i] = i;
            }
            var q = Interpolators.Create1P(cum, x, SplineMethod.Linear);
            var y = new double[n];
            for (int i = 0; i < n; ++i)
            {
                y[i] = q(line[i]);
            }
            var v1 = Interpolators.Create1P(x, [.. _line.Select((c) => (c.L))], SplineMethod.Linear);
            var v2 = Interpolators.Create1P(x, [.. _line.Select((c) => (c.A))], SplineMethod.Linear);
            var v3 = Interpolators.Create1P(x, [.. _line.Select((c) => (c.B))], SplineMethod.Linear);
            for (int i = 0; i < n; ++i)
            {
                _line[i] = new LabColorF(v1(y[i]), v2(y[i]), v3(y[i]));
            }
        }

        /// <summary>
        /// Running total with res[0] = x[0]; an empty span throws on that first read.
        /// </summary>
        private static double[] CumSum(Span<double> x)
        {
            double[] res = new double[x.Length];
            res[0] = x[0];
            for (int i = 1; i < x.Length; ++i)
            {
                res[i] = res[i - 1] + x[i];
            }
            return res;
        }

        /// <summary>
        /// Interior entries measure from the previous to the next colour, while the two ends use
        /// their single neighbour, so the line needs at least two colours.
        /// </summary>
        private static double[] CalcDeltaE(Span<LabColorF> line, CMapDeltaEFormula cMapDeltaE, double wL, double wA, double wB)
        {
            double[] res = new double[line.Length];
            var cie76 = cMapDeltaE == CMapDeltaEFormula.CIE76;
            // For any formula other than CIE76 the weights are passed as reciprocals.
            if (cie76 == false)
            {
                wL = 1.0 / wL;
                wA = 1.0 / wA;
                wB = 1.0 / wB;
            }
            var t = (wL, wA, wB);
            for (int i = 1; i < line.Length - 1; ++i)
            {
                res[i] = LabColorF.Distance(line[i - 1], line[i + 1], t, cie76);
            }
            res[0] = LabColorF.Distance(line[0], line[1], t, cie76);
            res[res.Length - 1] = LabColorF.Distance(line[line.Length - 2], line[line.Length - 1], t, cie76);
            return res;
        }
    }
}
