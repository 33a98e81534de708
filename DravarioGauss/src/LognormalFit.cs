using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// <c>C</c> lognormal lifetime components over the bins of a count histogram, with an optional flat background, the
/// Poisson deviance minimal in <c>β, A₁…A_C, τ₁…τ_C, w₁…w_C</c>: the background and amplitudes linear, the lifetimes
/// and widths within their bounds. The components of the result are sorted; <c>basis</c> holds one row per lifetime
/// and one column per bin.
/// </summary>
public sealed class LognormalFit {
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>The fit, with a fresh instance; see <see cref="Run"/>.</summary>
	public static LognormalFitResult Fit(ReadOnlySpan<int> counts, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, ReadOnlySpan<double> guess, Bounds bounds, bool background = true, LevenbergMarquardtOptions? options = null, CancellationToken ct = default)
		=> new LognormalFit().Run(counts, basis, lifetimes, guess, bounds, background, options, ct);
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>Fits <paramref name="counts"/>, starting from <paramref name="guess"/>
	/// (<c>τ₁…τ_C, w₁…w_C</c>) within <paramref name="bounds"/>.</summary>
	/// <exception cref="System.ArgumentException">the counts, basis, guess or bounds do not fit together (see
	/// the checks).</exception>
	public LognormalFitResult Run(ReadOnlySpan<int> counts, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, ReadOnlySpan<double> guess, Bounds bounds, bool background = true, LevenbergMarquardtOptions? options = null, CancellationToken ct = default) {
		// The lifetime-and-width guess decides C. LognormalShapes then says how many linear shapes
		// there are: with or without the background column.
		int components = Check(counts, basis, guess, bounds);
		var shapes     = new LognormalShapes(basis, lifetimes, components, background);
		int partial    = shapes.Shapes;
		int quantities = 2 * components;
		int parameters = partial + quantities;

		// The lifetimes are not floored, the widths are.
		Buffers.Grow(ref _floored, quantities);
		var floored = _floored.AsSpan(0, quantities);
		// Only the widths are flagged, the lifetimes are not. These flags go to RunPoisson
		// alongside the bounds.
		floored[..components].Clear();
		floored[components..].Fill(true);

		// Without a background the linear parameters start after its place.
		int quantityOffset = background ? 0 : 1;
		var par       = new double[1 + components + quantities];
		var err       = new double[1 + components + quantities];
		// The nonlinear lifetimes and widths sit after the 1 + C linear values. They start from
		// the guess and are written over by the fit.
		var theta     = par.AsSpan(1 + components);
		var amplitudes = par.AsSpan(quantityOffset, partial);
		var errors    = err.AsSpan(quantityOffset, parameters);

		guess.CopyTo(theta);
		ModelFitResult result = _fit.RunPoisson(shapes, counts, theta, amplitudes, errors, bounds, floored, options, ct, default, null);
		// Without a background the fit never writes err[0]. If the errors came back NaN, err[0] is
		// marked NaN as well, so that it does not read as a zero error.
		if(quantityOffset == 1 && double.IsNaN(err[1]))
			err[0] = double.NaN;

		// The components sorted, amplitudes, lifetimes and widths together.
		// The offsets name the lifetime, amplitude and width blocks of par and err. Both arrays
		// are permuted together, so each error stays with its value.
		DecayComponents.Sort(par, err, components, stackalloc int[] { 1 + components, 1, 1 + 2 * components });

		return new LognormalFitResult(result.Outcome, par, err);
	}
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>Bounds for a fit over these <paramref name="lifetimes"/>, ready to hand to <see cref="Fit"/>: every
	/// lifetime between the first and the last of <paramref name="lifetimes"/>, every width between the smaller and the
	/// larger of the largest log ratio of neighbouring lifetimes and half the log ratio of the last to the first.</summary>
	/// <exception cref="System.ArgumentException"><paramref name="lifetimes"/> holds fewer than two values.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="components"/> is below one.</exception>
	public static Bounds DefaultBounds(ReadOnlySpan<double> lifetimes, int components) {
		if(lifetimes.Length < 2)
			throw new ArgumentException("fewer than two lifetimes", nameof(lifetimes));
		if(components < 1)
			throw new ArgumentOutOfRangeException(nameof(components), components, "must be > 0");

		double gap = 0;
		for (int c = 1; c < lifetimes.Length; ++c)
			gap = Math.Max(gap, Math.Log(lifetimes[c] / lifetimes[c - 1]));
		double range = Math.Log(lifetimes[^1] / lifetimes[0]);

		var lower     = new double[2 * components];
		var upper     = new double[2 * components];

		for (int c = 0; c < components; ++c) {
			lower[c] = lifetimes[0];
			upper[c] = lifetimes[^1];

			lower[components + c] = Math.Min(gap, range / 2);
			upper[components + c] = Math.Max(gap, range / 2);
		}

		return new Bounds(lower, upper);
	}
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary><c>b + Σₖ Aₖ Bₖ</c> over bins, at <see cref="LognormalFitResult.Parameters"/> and the basis the fit
	/// used, written to <paramref name="output"/>.</summary>
	/// <exception cref="System.ArgumentException"><paramref name="parameters"/> is not
	/// <c>background, A₁…A_C, τ₁…τ_C, w₁…w_C</c>, or <paramref name="output"/> holds a different number of bins
	/// than <paramref name="basis"/> has columns.</exception>
	public static void Model(ReadOnlySpan<double> parameters, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, Span<double> output) {
		int components = (parameters.Length - 1) / 3;
		if(components < 1 || parameters.Length != 1 + 3 * components)
			throw new ArgumentException("not (β, A_1..A_C, τ_1..τ_C, w_1..w_C)", nameof(parameters));
		if(output.Length != basis.Cols)
			throw new ArgumentException($"{output.Length} bins for {basis.Cols}", nameof(output));

		// No background shape is built here, because β is added separately by Curve from
		// parameters[0].
		var shapes = new LognormalShapes(basis, lifetimes, components, false);
		var bases  = new double[components * basis.Cols].AsSpan().AsSpan2D(components, basis.Cols);

		// The slice holds τ₁…τ_C followed by w₁…w_C, the part after β and the amplitudes.
		shapes.Evaluate(parameters[(1 + components)..], bases, default);
		StoredBasis.Curve(parameters[0], parameters[1..(1 + components)], bases, output);
	}
	// ---------------------------------------------------------------------------------------------------------------

	// The inputs' checks: one count per bin, none negative and at least one positive; a guess of lifetimes and
	// widths in pairs, as many bounds, every lower bound above zero and every guess finite and within its bounds;
	// enough bins for the parameters. Returns the number of components.
	static int Check(ReadOnlySpan<int> counts, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> guess, Bounds bounds) {
		ArgumentNullException.ThrowIfNull(bounds);
		if(counts.Length != basis.Cols)
			throw new ArgumentException($"{counts.Length} counts for {basis.Cols} bins", nameof(counts));

		bool any = false;
		foreach (int count in counts) {
			if(count < 0)
				throw new ArgumentException("a count is negative", nameof(counts));
			any |= count > 0;
		}
		if(!any)
			throw new ArgumentException("no count", nameof(counts));

		if(guess.Length < 2 || guess.Length % 2 != 0)
			throw new ArgumentException("not (τ_1..τ_C, w_1..w_C)", nameof(guess));
		int components = guess.Length / 2;
		if(bounds.Count != guess.Length)
			throw new ArgumentException($"{bounds.Count} bounds for {guess.Length} parameters", nameof(bounds));
		for (int i = 0; i < guess.Length; ++i) {
			double lower = bounds.Lower[i];
			double start = guess[i];
			// Written as a negation so that a NaN lower bound is rejected too.
			if(!(lower > 0))
				throw new ArgumentException($"lower bound {i} ({lower}) is not > 0", nameof(bounds));
			// The negated comparison rejects a NaN guess. Infinity is checked separately, since it
			// can sit inside an unbounded box.
			if(!(start >= lower && start <= bounds.Upper[i]) || double.IsInfinity(start))
				throw new ArgumentException($"parameter {i}: the guess {start} is outside its box", nameof(guess));
		}
		// There must be at least as many bins as parameters, 1 + 3C counting the background. For
		// example, two components need 7 bins.
		if(basis.Cols < 1 + 3 * components)
			throw new ArgumentException($"{basis.Cols} bins for {1 + 3 * components} parameters", nameof(counts));
		return components;
	}
	// ---------------------------------------------------------------------------------------------------------------

	readonly ModelFit _fit = new();
	/// <summary>
	/// This buffer is grown once and reused by every Run on this instance, so one instance must not
	/// run two fits at the same time.
	/// </summary>
	bool[] _floored = [];
}
