namespace Dravario.Gauss;

/// <summary>
/// Reads a response off a decay whose background, amplitudes and lifetimes are
/// known.
/// </summary>
public static class IrfReadOff
{
    /// <summary>
    /// The response at every inner edge of <paramref name="decay"/>, as a density of unit area, and its noise. With the
    /// decay less its background written as Σ m_j r_j y_j, y_j the response carried forward by exp(−r_j t), the
    /// response is (dD/dt + Σ m_j r_j² y_j) / Σ m_j r_j; each y_j is carried along edge by edge, the response taken as
    /// linear over a channel.
    /// </summary>
    /// <param name="amplitudes">Each lifetime's mass, its photons in all.</param>
    /// <param name="lifetimes">The lifetimes, in channels; distinct.</param>
    /// <param name="response">Receives the response at edges 1 … channels − 1.</param>
    /// <param name="sigma">Receives each value's standard error, from the counts' Poisson noise.</param>
    public static void FromDecay(ReadOnlySpan<int> decay, double background,
                                 ReadOnlySpan<double> amplitudes, ReadOnlySpan<double> lifetimes,
                                 Span<double> response, Span<double> sigma)
    {
        Check(decay, background, amplitudes, lifetimes, response, sigma);
        int m = lifetimes.Length;
        Span<double> rate = stackalloc double[m], weight = stackalloc double[m], fall = stackalloc double[m];
        Span<double> gain = stackalloc double[m], carried = stackalloc double[m];
        double total = 0, drag = 0;
        for (int j = 0; j < m; j++)
        {
            rate[j] = 1 / lifetimes[j];
            weight[j] = amplitudes[j] * rate[j];
            fall[j] = Math.Exp(-rate[j]);
            // ∫₀¹ (1 − u) e^(−r(1 − u)) du and ∫₀¹ u e^(−r(1 − u)) du: the weights of a channel's two edges.
            double r = rate[j], w = (1 - fall[j]) / r;
            gain[j] = (w - fall[j]) / r;
            total += weight[j];
            drag += weight[j] * r * (w - gain[j]);
        }
        carried.Clear();
        double previous = 0;
        for (int i = 0; i < response.Length; i++)
        {
            // Each y_j moves one channel on; the implicit edge weight is folded into the divisor.
            double lead = 0;
            for (int j = 0; j < m; j++)
            {
                carried[j] = fall[j] * carried[j] + gain[j] * previous;
                lead += weight[j] * rate[j] * carried[j];
            }
            double slope = decay[i + 1] - decay[i];
            double value = (slope + lead) / (total - drag);
            for (int j = 0; j < m; j++)
            {
                double w = (1 - fall[j]) / rate[j];
                carried[j] += (w - gain[j]) * value;
            }
            response[i] = value;
            previous = value;
            sigma[i] = Math.Sqrt(decay[i] + decay[i + 1] + 1.0) / (total - drag);
        }
    }

    /// <summary>
    /// The sum over i of a[i] times the product of (s + r[j]) over every other j; with two terms it
    /// is a0 (s + r1) + a1 (s + r0).
    /// </summary>
    private static double N(double s, ReadOnlySpan<double> a, ReadOnlySpan<double> r)
    {
        double total = 0;
        for (int i = 0; i < r.Length; i++)
        {
            double product = a[i];
            for (int j = 0; j < r.Length; j++)
                if (j != i) product *= s + r[j];
            total += product;
        }
        return total;
    }

    private static void Check(ReadOnlySpan<int> decay, double background,
                              ReadOnlySpan<double> amplitudes, ReadOnlySpan<double> lifetimes,
                              Span<double> response, Span<double> sigma)
    {
        int m = lifetimes.Length, bins = decay.Length;
        // The response is read at the inner edges, one fewer than the channels, so at least two
        // channels are needed.
        if (bins < 2) throw new ArgumentException($"{bins} channels have no inner edge", nameof(decay));
        if (!double.IsFinite(background))
            throw new ArgumentException("the background is not finite", nameof(background));
        if (m < 1) throw new ArgumentException("no lifetimes", nameof(lifetimes));
        if (amplitudes.Length != m)
            throw new ArgumentException($"{amplitudes.Length} amplitudes for {m} lifetimes", nameof(amplitudes));
        DecayComponents.CheckDistinct(lifetimes);
        // NaN fails the > 0 test, so both NaN and infinite amplitudes are refused.
        for (int j = 0; j < m; j++)
            if (!(amplitudes[j] > 0) || double.IsInfinity(amplitudes[j]))
                throw new ArgumentException($"amplitude {j} ({amplitudes[j]}) is not finite and > 0", nameof(amplitudes));
        if (response.Length != bins - 1 || sigma.Length != bins - 1)
            throw new ArgumentException($"{response.Length} and {sigma.Length} values for {bins - 1} edges", nameof(response));
    }
}
