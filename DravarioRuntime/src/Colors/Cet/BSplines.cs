/*
 * Samples a one-dimensional B-spline through a list of control values at N evenly spaced
 * parameters. BBSpline builds an open curve clamped to its end values, and PBSpline builds a
 * closed, periodic one. Both build a knot vector and mark which knot span each sample falls in.
 * They then raise those order-1 basis values to order k with the Cox–de Boor recursion,
 * alternating between two buffers, and weight the control values by the final basis. The periodic
 * variant also pads the control values so the curve wraps, then rotates the output so it starts at
 * the sample nearest the first control value.
 */
namespace Dravario.Runtime.Colors.Cet
{
    internal static class BSplines
    {
        /// <summary>
        /// k is the spline order (degree plus one) and N the number of samples; the result has N
        /// values, with the last pinned to the last control value.
        /// </summary>
        internal static double[] BBSpline(double[] P, int k, int N)
        {
            // double.Epsilon is the smallest positive double, so the comparisons below treat only
            // knots that are exactly equal as a zero-width span.
            const double EPSILON = double.Epsilon;
            int n = P.Length;
            int d = n - 1;
            double[] T = new double[k + d + 1];
            // Interior knots are spread evenly over [0,1]; e.g. four control values with k = 3
            // give T = [0,0,0,0.5,1,1,1] once the next loop repeats 0 and 1 k-1 times at the ends.
            for (int i = 0; i <= k + d - 2 * (k - 1); i++)
                T[i + k - 1] = (double)i / (k + d - 2 * (k - 1));
            for (int i = 0; i < k - 1; i++)
            {
                T[i] = 0;
                T[T.Length - 1 - i] = 1;
            }
            int nt = T.Length;
            // Samples run from 0 to 1 inclusive, since T[0] is 0.
            double step = 1.0 / (N - 1);
            double[] L = new double[N];
            for (int i = 0; i < N; i++)
                L[i] = T[0] + i * step;

            double[][] yval = new double[nt - 1][];
            double[][] S1 = new double[nt - 1][];
            for (int i = 0; i < nt - 1; i++)
            {
                yval[i] = new double[N];
                S1[i] = new double[N];
            }

            for (int j = 0; j < nt - 1; j++)
            {
                for (int i = 0; i < N; i++)
                {
                    // Order-1 basis: 1 where the sample lies in the half-open span [T[j], T[j+1])
                    // of nonzero width, else 0; the sample at exactly 1 lies in no span.
                    S1[j][i] = (L[i] >= T[j] && L[i] < T[j + 1] && T[j] < T[j + 1]) ? 1 : 0;
                }
            }

            // Each pass builds the order-m basis from the order m-1 values in S1; a zero-width
            // denominator contributes 0 instead of dividing by zero.
            for (int m = 2; m <= k; m++)
            {
                for (int q = 0; q < nt - m; q++)
                {
                    for (int i = 0; i < N; i++)
                    {
                        double d1 = Math.Abs(T[q + m - 1] - T[q]) < EPSILON ? 0 : (L[i] - T[q]) / (T[q + m - 1] - T[q]) * S1[q][i];
                        double d2 = Math.Abs(T[q + m] - T[q + 1]) < EPSILON ? 0 : (T[q + m] - L[i]) / (T[q + m] - T[q + 1]) * S1[q + 1][i];
                        yval[q][i] = d1 + d2;
                    }
                }
                // Swapping only between passes leaves the final order-k basis in yval.
                if (m < k)
                {
                    var tmp = S1;
                    S1 = yval;
                    yval = tmp;
                }
            }


            double[] yJet = new double[N];
            // Only the first n basis functions pair with the n control values.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    yJet[j] += P[i] * yval[i][j];
                }
            }
            // The last sample sits at parameter 1, outside every half-open span, so its sum would
            // be 0; this pins it to the last control value.
            yJet[N - 1] = P[P.Length - 1];
            return yJet;
        }

        internal static double[] PBSpline(double[] P, int k, int N)
        {
            const double EPSILON = double.Epsilon;
            // If the first and last control values differ by more than 0.01, the first is appended
            // to close the loop.
            if (Math.Sqrt((P[0] - P[P.Length - 1]) * (P[0] - P[P.Length - 1])) > 0.01)
            {
                var tmp = new double[P.Length + 1];
                Array.Copy(P, tmp, P.Length);
                tmp[tmp.Length - 1] = P[0];
                P = tmp;
            }
            {
                var tmp = new double[P.Length + k];
                Array.Copy(P, tmp, P.Length);
                // Appends P[1..k] so the curve wraps; e.g. [a,b,c] becomes [a,b,c,a] above and
                // then, with k = 3, [a,b,c,a,b,c,a].
                for (int i = 1; i <= k; i++) tmp[P.Length + i - 1] = P[i];
                P = tmp;
            }
            int n = P.Length;
            int d = n - 1;
            double[] T = new double[d + k + 2];
            for (int i = 0; i < T.Length; i++)
                T[i] = (double)i / (d + k + 1);

            int nt = T.Length;
            // Samples span T[k-1] to T[d-1], 0.2 to 0.5 in the example, so the output covers only
            // that stretch of the padded curve.
            double min = T[k - 1];
            double max = T[d - 1];
            double step = (max - min) / (N - 1);
            double[] L = new double[N];
            for (int i = 0; i < N; i++)
                L[i] = min + i * step;

            double[][] yval = new double[nt - 1][];
            double[][] S1 = new double[nt - 1][];
            for (int i = 0; i < nt - 1; i++)
            {
                yval[i] = new double[N];
                S1[i] = new double[N];
                for (int j = 0; j < N; j++)
                {
                    S1[i][j] = (L[j] >= T[i] && L[j] < T[i + 1] && T[i] < T[i + 1]) ? 1 : 0;
                }
            }

            for (int m = 2; m <= k; m++)
            {
                for (int q = 0; q < nt - m; q++)
                {
                    for (int i = 0; i < N; i++)
                    {
                        double d1 = Math.Abs(T[q + m - 1] - T[q]) < EPSILON ? 0 : (L[i] - T[q]) / (T[q + m - 1] - T[q]) * S1[q][i];
                        double d2 = Math.Abs(T[q + m] - T[q + 1]) < EPSILON ? 0 : (T[q + m] - L[i]) / (T[q + m] - T[q + 1]) * S1[q + 1][i];
                        yval[q][i] = d1 + d2;
                    }
                }
                if (m < k)
                {
                    var tmp = S1;
                    S1 = yval;
                    yval = tmp;
                }
            }

            double[] yJet = new double[N];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    yJet[j] += P[i] * yval[i][j];
                }
            }

            // Find the index of the spline value closest to the first control point
            int imPos = 0;
            // Squared distance to P[0]; the strict comparison keeps the first of equal minima.
            double min_val = double.MaxValue;
            for (int i = 0; i < yJet.Length; i++)
            {
                double val = 0.0;
                val += (yJet[i] - P[0]) * (yJet[i] - P[0]);
                if (val < min_val)
                {
                    min_val = val;
                    imPos = i;
                }
            }
            // Adjust imPos to handle cyclic nature of the spline by reversing alignment and normalizing index
            imPos = -imPos;
            // imPos becomes N - p for the closest index p, or 0 when p is 0: the amount to rotate
            // right.
            imPos %= N;
            if (imPos < 0) imPos += N;

            // The three reversals rotate the array right by imPos, moving the sample at p to index
            // 0; e.g. N = 5, p = 2 gives imPos 3, and [v0,v1,v2,v3,v4] becomes [v2,v3,v4,v0,v1].
            Reverse(yJet, 0, N - 1 - imPos);
            Reverse(yJet, N - imPos, N - 1);
            Reverse(yJet, 0, N - 1);
            return yJet;
        }

        /// <summary>
        /// Reverses in place between the inclusive indices start and end; nothing happens when
        /// start is not below end.
        /// </summary>
        private static void Reverse(double[] array, int start, int end)
        {
            // Swap elements from the beginning and end, moving towards the middle
            while (start < end)
            {
                (array[start], array[end]) = (array[end], array[start]);
                start++; end--;
            }
        }
    }
}
