namespace Dravario.Gauss;

/// <summary>
/// A fitted guess at a piecewise response from an observed response curve: a
/// first piece from the peak, or from the strongest box where the peak does not
/// stand out, then further pieces placed greedily on the residual while they
/// stand out, every fit warm-started from the last.
/// </summary>
internal static class IrfCurveSeed
{
    /// <summary>The support passed to the hull scan, and the significance a new piece must reach.</summary>
    public const double Support = 4.0, Significant = 5.0;
    private const int Margin = 8;           // bins added either side of the response hull
    private const double LeastSigma = 0.2;  // the narrowest width a piece may take, in bins
    private const double Tail = 0.05;       // the tail every piece is held at

    /// <summary>
    /// Fits up to the given number of pieces to the response, or null where no
    /// hull is found, nothing stands out, the first fit fails or no piece keeps a
    /// positive area. Placed is told of every fit that succeeded.
    /// </summary>
    public static (GaussIrf Response, PieceBox Hull)? Place(
        ReadOnlySpan<double> response, ReadOnlySpan<double> sigma, int pieces,
        LevenbergMarquardtOptions options, System.Threading.CancellationToken ct,
        Action<int, FitOutcome>? placed)
    {
        int width = response.Length;
        var variance = new double[width];
        for (int j = 0; j < width; j++) variance[j] = sigma[j] * sigma[j];
        // No hull means the curve has nothing above its noise, and no response is placed.
        if (!BoxScan.Hull(response, variance, Support, out int scanLow, out int scanHigh))
            return null;
        // The window is the hull widened by Margin, clipped to the curve, and every fit works in
        // its coordinates.
        int lo = Math.Max(0, scanLow - Margin);
        int hi = Math.Min(width - 1, scanHigh + Margin);
        int length = hi - lo + 1;
        var window = response.Slice(lo, length);
        var windowSigma = sigma.Slice(lo, length);

        // the peak and its half-maximum band
        int peak = 0;
        double area = 0;
        for (int j = 0; j < length; j++)
        {
            area += window[j];
            if (window[j] > window[peak]) peak = j;
        }
        int leading = peak, trailing = peak;
        while (leading > 0 && window[leading - 1] >= 0.5 * window[peak]) leading--;
        while (trailing < length - 1 && window[trailing + 1] >= 0.5 * window[peak]) trailing++;

        // the first piece: from the band where the peak stands out, else from the strongest box
        double[] first;
        // The band from 0.5 of the peak gives the width as full width at half maximum over 2.3548;
        // the centre is peak + 1 in the window's coordinates.
        if (window[peak] >= Significant * windowSigma[peak] && trailing > leading)
            first = [Math.Max(area, window[peak]), peak + 1, Math.Max(0.5, (trailing - leading + 1) / 2.3548), Tail];
        else
        {
            if (!(BoxScan.Best(window, variance.AsSpan(lo, length), 0, length - 1,
                               BoxScan.Widest, out int best, out int gap, out double value) > 0)) return null;
            // A box from best spanning gap bins is centred at best + 0.5 + gap / 2, with half its
            // span as width.
            first = [Math.Max(area, value), best + 0.5 + 0.5 * gap, Math.Max(0.5, 0.5 * gap), Tail];
        }

        var model = new ModelFit();
        var fitted = new double[length];
        var residual = new double[length];
        PieceBox hull = default;

        for (int x = 1; ; x++)
        {
            // later pieces are held inside the first piece's box
            var terms = new IModel[x];
            for (int k = 0; k < x; k++) terms[k] = new GaussIrfDecayTerm(length + 1);
            var mixture = new EdgeMeanModel(new SumModel(terms));
            var lower = new double[4 * x];
            var upper = new double[4 * x];
            for (int k = 0; k < x; k++)
            {
                lower[4 * k + 0] = 0; upper[4 * k + 0] = double.PositiveInfinity;
                (lower[4 * k + 1], upper[4 * k + 1]) = x == 1 ? (double.NegativeInfinity, double.PositiveInfinity)
                    : (hull.First, hull.Last);
                (lower[4 * k + 2], upper[4 * k + 2]) = (LeastSigma, x == 1 ? double.PositiveInfinity : hull.Widest);
                (lower[4 * k + 3], upper[4 * k + 3]) = (Tail, Tail);
            }

            // A copy of the parameters from before the fit, since the fit overwrites first.
            var square = (double[])first.Clone();
            var fit = model.RunLeastSquares(mixture, window, first, new double[4 * x], windowSigma,
                new Bounds(lower, upper), options, ct);
            if (fit.Outcome.Termination == Termination.Failure)
            {
                // a failed pass falls back to the pieces that fitted before it
                if (x == 1) return null;
                // On a failed fit, the parameters from before it are kept, less the piece just
                // added.
                first = square[..(4 * (x - 1))];
                break;
            }
            // The first piece's box is fixed once and bounds every later pass; a zero width is
            // raised to LeastSigma.
            if (x == 1) hull = new PieceBox(first[1], Math.Max(first[2], LeastSigma));
            placed?.Invoke(x, fit.Outcome);
            if (x == pieces) break;
            mixture.Evaluate(first, fitted);
            for (int k = 0; k < length; k++) residual[k] = window[k] - fitted[k];

            // the next piece, from the strongest box of the residual, if it stands out
            if (BoxScan.Best(residual, variance.AsSpan(lo, length),
                             hull.First - 1, hull.Last - 1, (int)(2 * hull.Widest),
                             out int low, out int high, out double height) < Significant)
                break;
            // The residual's box gives the next piece its height, centre and width, the width held
            // to [0.5, hull.Widest].
            first = [.. first, height, low + 0.5 * (high + 1), Math.Clamp(0.5 * high, 0.5, hull.Widest), Tail];
        }

        var curve = Mixture(first, lo);
        // The box goes back to the readout's channels; Mixture shifts each mean by lo as well.
        return curve is null ? null : (curve, new PieceBox(hull.Centre + lo, hull.Sigma));
    }

    /// <summary>
    /// The fitted pieces as a response in the readout's absolute channels, the
    /// largest area first, or null where no piece has a positive area.
    /// </summary>
    private static GaussIrf? Mixture(double[] p, int lo)
    {
        var keep = new List<int>();
        for (int k = 0; k < p.Length / 4; k++)
            if (p[4 * k] > 0) keep.Add(k);
        if (keep.Count == 0) return null;
        // Larger areas sort first, so the leading piece is the largest and carries weight one; the
        // others' weights are their areas over its area.
        keep.Sort((a, b) => p[4 * b].CompareTo(p[4 * a]));   // largest area leads
        int pieces = keep.Count;
        var theta = new double[GaussIrf.ParameterCount(pieces)];
        for (int k = 0; k < pieces; k++)
        {
            int source = 4 * keep[k];
            theta[GaussIrf.MuAt(pieces, k)] = p[source + 1] + lo;
            theta[GaussIrf.SigmaAt(pieces, k)] = p[source + 2];
            theta[GaussIrf.TauAt(pieces, k)] = p[source + 3];
            if (k > 0) theta[GaussIrf.WeightAt(pieces, k)] = p[source] / p[4 * keep[0]];
        }
        return new GaussIrf(theta);
    }
}

/// <summary>One response piece's box, in bins: centre ± 6 Sigma, and a widest width of 4 Sigma.</summary>
internal readonly record struct PieceBox(double Centre, double Sigma)
{
    public double First => Centre - 6 * Sigma;
    public double Last => Centre + 6 * Sigma;
    public double Widest => 4 * Sigma;
}
