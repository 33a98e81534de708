namespace Dravario.Gauss;

/// <summary>
/// Reads a response off a decay whose background, amplitudes and lifetimes are
/// known.
/// </summary>
public static class IrfReadOff
{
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
