using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>
/// The component bookkeeping the decay fits share: checked indices, the checks of guesses, lifetimes, shift and
/// background boxes, the background as a fixed offset, and the ordering of components by lifetime.
/// </summary>
internal static class DecayComponents
{
    /// <summary><paramref name="k"/>, checked to name one of <paramref name="components"/> components.</summary>
    public static int Component(int k, int components)
    {
        if ((uint)k >= (uint)components)
            throw new ArgumentOutOfRangeException(nameof(k), k, $"not one of {components} components");
        return k;
    }

    /// <summary>The component count of a lifetime guess, each finite, positive and inside its bounds.</summary>
    public static int Check(ReadOnlySpan<double> guess, Bounds bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        int k = guess.Length;
        if (k < 1) throw new ArgumentException("no lifetimes in the guess", nameof(guess));
        if (bounds.Count != k) throw new ArgumentException($"{bounds.Count} bounds for {k} lifetimes", nameof(bounds));
        for (int i = 0; i < k; i++)
        {
            if (!(guess[i] > 0) || double.IsInfinity(guess[i]))
                throw new ArgumentException($"lifetime {i} ({guess[i]}) is not finite and > 0", nameof(guess));
            if (!(guess[i] >= bounds.Lower[i] && guess[i] <= bounds.Upper[i]))
                throw new ArgumentException($"lifetime {i} ({guess[i]}) is outside [{bounds.Lower[i]}, {bounds.Upper[i]}]", nameof(guess));
        }
        return k;
    }

    /// <summary>Lifetimes each finite and positive, no two alike.</summary>
    public static void CheckDistinct(ReadOnlySpan<double> lifetimes)
    {
        for (int i = 0; i < lifetimes.Length; i++)
        {
            if (!(lifetimes[i] > 0) || double.IsInfinity(lifetimes[i]))
                throw new ArgumentException($"lifetime {i} ({lifetimes[i]}) is not finite and > 0", nameof(lifetimes));
            for (int j = 0; j < i; j++)
                if (lifetimes[i] == lifetimes[j])
                    throw new ArgumentException($"lifetimes {j} and {i} are both {lifetimes[i]}", nameof(lifetimes));
        }
    }

    /// <summary>The shift's own box, where one is given: one bound pair.</summary>
    public static void CheckShiftBounds(double shift, Bounds? shiftBounds)
    {
        if (!double.IsFinite(shift)) throw new ArgumentException("the shift is not finite", nameof(shift));
        if (shiftBounds is not null && shiftBounds.Count != 1)
            throw new ArgumentException($"{shiftBounds.Count} bounds for the shift", nameof(shiftBounds));
    }

    /// <summary>
    /// What the background's box makes of it: a fixed offset where its bounds meet, a boxed amplitude otherwise;
    /// neither without a box.
    /// </summary>
    public static (bool Fixed, bool Boxed) CheckBeta(Bounds? beta)
    {
        if (beta is null) return (false, false);
        if (beta.Count != 1) throw new ArgumentException($"{beta.Count} bounds for the background", nameof(beta));
        if (!(beta.Lower[0] >= 0) || double.IsInfinity(beta.Lower[0]))
            throw new ArgumentException($"the background's lower bound ({beta.Lower[0]}) is not finite and >= 0", nameof(beta));
        return beta.IsHeld(0) ? (true, false) : (false, true);
    }

    /// <summary>The fixed background as an offset per observation, a bin's being its width's worth.</summary>
    public static double[] Offset(double beta, int observations, DoublingBins? bins)
    {
        var offset = new double[observations];
        for (int i = 0; i < observations; i++) offset[i] = beta * (bins?.Width(i) ?? 1);
        return offset;
    }

    /// <summary>The amplitudes' box: the background's first, the others from zero up.</summary>
    public static Bounds AmplitudeBox(Bounds beta, int amplitudes)
    {
        var lower = new double[amplitudes];
        var upper = new double[amplitudes];
        upper.AsSpan().Fill(double.PositiveInfinity);
        lower[0] = beta.Lower[0];
        upper[0] = beta.Upper[0];
        return new Bounds(lower, upper);
    }

    /// <summary>
    /// The parameters, errors and row-major covariance with the fixed background put back in front: its error and
    /// covariance zero.
    /// </summary>
    public static (double[] P, double[] E, double[] C) WithBeta(double beta, double[] p, double[] e, double[] cov)
    {
        double[] parameters = [beta, .. p], errors = [0, .. e];
        // The covariance may be wider than the parameters (an IRF block still in it); it gains the one row and column.
        int was = (int)Math.Round(Math.Sqrt(cov.Length)), m = was + 1;
        var covariance = new double[m * m];
        for (int i = 0; i < was; i++)
            for (int j = 0; j < was; j++) covariance[(i + 1) * m + j + 1] = cov[i * was + j];
        return (parameters, errors, covariance);
    }

    /// <summary>The order of the lifetimes from the shortest: <paramref name="rank"/>[j] the index of the j-th.</summary>
    public static void Order(ReadOnlySpan<double> lifetimes, Span<int> rank)
    {
        if (rank.Length != lifetimes.Length) throw new ArgumentException($"{rank.Length} ranks for {lifetimes.Length} lifetimes", nameof(rank));
        for (int i = 0; i < rank.Length; i++) rank[i] = i;
        // Insertion sort: stable, and the component counts are small.
        for (int i = 1; i < rank.Length; i++)
        {
            int r = rank[i], j = i - 1;
            while (j >= 0 && lifetimes[rank[j]] > lifetimes[r]) { rank[j + 1] = rank[j]; j--; }
            rank[j + 1] = r;
        }
    }

    /// <summary>
    /// Sorts the blocks of <paramref name="k"/> values starting at each of <paramref name="blocks"/> together, the
    /// first block the key, the errors alike.
    /// </summary>
    public static void Sort(Span<double> values, Span<double> errors, int k, ReadOnlySpan<int> blocks)
    {
        Span<int> rank = stackalloc int[k];
        Order(values.Slice(blocks[0], k), rank);
        Span<double> scratch = stackalloc double[k];
        foreach (int at in blocks)
        {
            Permute(values.Slice(at, k), rank, scratch);
            Permute(errors.Slice(at, k), rank, scratch);
        }
    }

    private static void Permute(Span<double> block, ReadOnlySpan<int> rank, Span<double> scratch)
    {
        for (int j = 0; j < rank.Length; j++) scratch[j] = block[rank[j]];
        scratch.CopyTo(block);
    }
}
