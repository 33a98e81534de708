using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>The separable model of a decay measured against a recorded <see cref="MeasuredIrf"/>.</summary>
/// <remarks>
/// θ is <c>δ</c>, <c>τ_ref</c> and then the lifetimes.
/// The shapes are the flat background's, if any, and then each lifetime's.
/// </remarks>
public sealed class MeasuredIrfShapes : ISeparableModel
{
    /// <summary>The shift's entry in θ.</summary>
    public const int ShiftAt = 0;

    /// <summary>The reference's entry in θ.</summary>
    public const int ReferenceAt = 1;

    /// <summary>
    /// The pairs of each lifetime's shape with the shift, the reference and its lifetime.
    /// </summary>
    private readonly (int, int)[] _pairs;

    private MeasuredIrf _irf;
    private double[] _shifted = [];
    private double[] _density = [];
    private double[] _phi = [];
    private double[] _rows = [];

    /// <summary>The model of <paramref name="lifetimes"/> lifetimes against <paramref name="irf"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="lifetimes"/> is below 1.</exception>
    public MeasuredIrfShapes(MeasuredIrf irf, int lifetimes, bool background = true)
    {
        ArgumentNullException.ThrowIfNull(irf);
        if (lifetimes < 1) { throw new ArgumentOutOfRangeException(nameof(lifetimes), lifetimes, "must be > 0"); }

        Lifetimes = lifetimes;
        Background = background;
        var offset = background ? 1 : 0;
        // Each lifetime's shape depends on three parameters, δ, τ_ref and its own τ, so there are
        // three pairs per lifetime in that order.
        _pairs = new (int, int)[3 * lifetimes];
        for (var k = 0; k < lifetimes; k++)
        {
            // With a background the lifetime shapes start at row 1; row 0 is the flat background,
            // which depends on no parameter.
            _pairs[3 * k] = (offset + k, ShiftAt);
            _pairs[(3 * k) + 1] = (offset + k, ReferenceAt);
            _pairs[(3 * k) + 2] = (offset + k, LifetimeAt(k));
        }

        _irf = irf;
        Grow();
    }

    /// <summary>The channels' width, that of the IRF.</summary>
    public int Channels => _irf.Channels;

    /// <summary>How many lifetimes the decays share.</summary>
    public int Lifetimes { get; }

    /// <summary>Whether the model carries its flat background's amplitude.</summary>
    public bool Background { get; }

    /// <summary>The shapes of the counts: the background's, if any, and then the lifetimes'.</summary>
    public int Shapes => (Background ? 1 : 0) + Lifetimes;

    /// <summary>The shift, the reference and then the lifetimes.</summary>
    public int Parameters => 2 + Lifetimes;

    /// <summary>The channels.</summary>
    public int Bins => Channels;

    /// <summary>Each lifetime's shape paired with the shift,
    /// the reference and its lifetime.</summary>
    public ReadOnlySpan<(int, int)> Pairs => _pairs;

    /// <summary>Lifetime <paramref name="k"/>'s entry in θ.</summary>
    public static int LifetimeAt(int k) => 2 + k;

    /// <summary>The recorded shape.</summary>
    public MeasuredIrf Irf => _irf;

    /// <summary>Serves <paramref name="irf"/> instead from now on.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    public void Reset(MeasuredIrf irf)
    {
        ArgumentNullException.ThrowIfNull(irf);
        _irf = irf;
        Grow();
    }

    /// <summary>The shapes and derivatives at <paramref name="theta"/>, as the fitter has them.</summary>
    /// <remarks>
    /// Where <paramref name="theta"/> is not finite or a lifetime is not positive,
    /// these are NaN.
    /// </remarks>
    public void Evaluate(
        ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        var lifetimes = Lifetimes;
        var width = Channels;
        var columns = _pairs.Length;
        var offset = Background ? 1 : 0;
        // A derivative span with no rows asks for the shapes only.
        var takes = derivatives.Rows > 0;
        if (theta.Length != Parameters || shapes.Rows != Shapes || shapes.Cols != width ||
            (takes && (derivatives.Rows != columns || derivatives.Cols != width)))
        {
            throw new ArgumentException("Shapes differ.");
        }

        // Filling with NaN rather than throwing lets the fitter reject the step and carry on.
        if (!Takes(theta))
        {
            for (var c = 0; c < width; c++)
            {
                var empty = shapes.Col(c);
                // The same variable is reused for the derivative column, so the NaN fill covers
                // both targets.
                empty.Fill(double.NaN);
                if (takes) { empty = derivatives.Col(c); empty.Fill(double.NaN); }
            }

            return;
        }

        var shift = theta[ShiftAt];
        var reference = theta[ReferenceAt];
        var shifted = _shifted.AsSpan(0, width);
        // The density of the shifted IRF is needed only for the derivatives, so it is skipped
        // otherwise.
        var density = takes ? _density.AsSpan(0, width) : default;
        _irf.Shifted(shift, shifted, density);
        for (var k = 0; k < lifetimes; k++)
        {
            var decay = new MeasuredIrfDecay(shift, theta[LifetimeAt(k)], reference);
            var phi = _phi.AsSpan(k * width, width);
            if (takes)
            {
                // Each lifetime writes three rows per channel into its own block of 3·width
                // entries in _rows.
                decay.Channels(_irf, shifted, density, phi,
                    _rows.AsSpan(3 * k * width, 3 * width).AsSpan2D(3, width));
            }
            else
            {
                decay.Channels(_irf, shifted, phi);
            }
        }

        for (var c = 0; c < width; c++)
        {
            var count = shapes.Col(c);
            // The background shape is 1 in every channel, so its amplitude is a flat count level.
            if (Background) { count[0] = 1; }

            for (var k = 0; k < lifetimes; k++)
            {
                count[offset + k] = _phi[(k * width) + c];
            }

            if (!takes) { continue; }

            var derivative = derivatives.Col(c);
            // The recorder's rows come as δ, τ and τ_ref; the pairs take δ, τ_ref and τ.
            for (var k = 0; k < lifetimes; k++)
            {
                // Lifetime k's recorded rows for channel c start at 3·k·width + 3·c; the two swaps
                // below bring them into the pairs' order.
                var index = (3 * k * width) + (3 * c);
                derivative[3 * k] = _rows[index];
                derivative[(3 * k) + 1] = _rows[index + 2];
                derivative[(3 * k) + 2] = _rows[index + 1];
            }
        }
    }

    /// <summary>Sizes the scratch areas for the channels and lifetimes.</summary>
    private void Grow()
    {
        var channels = Channels;
        var lifetimes = Lifetimes;
        // The arrays only grow, so a Reset to a narrower IRF keeps the larger buffers and every
        // use slices them to the current width.
        if (_shifted.Length < channels)
        {
            _shifted = new double[channels];
            _density = new double[channels];
        }

        if (_phi.Length < lifetimes * channels)
        {
            _phi = new double[lifetimes * channels];
            _rows = new double[3 * lifetimes * channels];
        }
    }

    /// <summary>Whether the model may be taken at <paramref name="theta"/>.</summary>
    private bool Takes(ReadOnlySpan<double> theta)
    {
        foreach (var value in theta)
        {
            if (!double.IsFinite(value)) { return false; }
        }

        for (var k = 0; k < Lifetimes; k++)
        {
            // The negated test rejects zero and negative lifetimes; NaN has already been ruled out
            // by the loop above.
            if (!(theta[LifetimeAt(k)] > 0)) { return false; }
        }

        return true;
    }
}
