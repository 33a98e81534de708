using System;
using System.Collections.Generic;

namespace Dravario.Gauss;


/// <summary>
/// The result of a pass of the lifetime spectrum fit, with the <b>maximum a posteriori</b>
/// spectrum at its strength.
/// </summary>
public readonly struct LifetimeSpectrumFitResult {

	/// <summary>The lifetimes of the components of the spectrum.</summary>
	private readonly double[] _lifetimes;

	/// <summary>The amplitudes of the components of the spectrum.</summary>
	private readonly double[] _amplitudes;

	/// <summary>
	/// The covariance matrix of the amplitudes of the components, flattened row by row.
	/// </summary>
	private readonly double[] _covariance;


	/// <summary>
	/// The arrays are kept without copying, so the caller must not change them afterwards;
	/// covariance must hold Components² entries in row-major order.
	/// </summary>
	internal LifetimeSpectrumFitResult (

		FitOutcome outcome,
		int solves,
		double alpha,
		double[] lifetimes,
		double[] amplitudes,
		double[] covariance,
		double background,
		double backgroundError,
		double deviance,
		double entropy,
		double good,
		double evidence
	) {

		Outcome = outcome;
		Solves = solves;
		Alpha = alpha;
		_lifetimes = lifetimes;
		_amplitudes = amplitudes;
		_covariance = covariance;
		Background = background;
		BackgroundError = backgroundError;
		Deviance = deviance;
		Entropy = entropy;
		GoodMeasurements = good;
		LogEvidence = evidence;
	}


	/// <summary>How the pass terminated.</summary>
	public FitOutcome Outcome { get; }


	/// <summary>How the pass terminated.</summary>
	public Termination Termination => Outcome.Termination;

	/// <summary>The number of solves that the pass has taken.</summary>
	public int Solves { get; }



	/// <summary>
	/// The <b>strength</b> of the entropic prior that has selected the spectrum.
	/// </summary>
	public double Alpha { get; }

	/// <summary>The background that has been estimated by the fit.</summary>
	public double Background { get; }

	/// <summary>The <b>expected error</b> of the <see cref="Background" />.</summary>
	public double BackgroundError { get; }

	/// <summary>The <b>deviance</b> of the fit.</summary>
	public double Deviance { get; }

	/// <summary>The <b>entropy</b> of the spectrum.</summary>
	public double Entropy { get; }

	/// <summary>The number of the good measurements of the decay.</summary>
	public double GoodMeasurements { get; }

	/// <summary>The <b>log evidence</b> of the spectrum.</summary>
	public double LogEvidence { get; }



	/// <summary>The number of components.</summary>
	public int Components => _lifetimes.Length;

	/// <summary>The <b>lifetimes</b> of the components in ascending order.</summary>
	public ReadOnlySpan<double> Lifetimes => _lifetimes;

	/// <summary>The <b>amplitudes</b> of the components.</summary>
	public ReadOnlySpan<double> Amplitudes => _amplitudes;

	/// <summary>The expected error of the <see cref="Amplitudes">amplitude of the <paramref name="k" />-th component</see>.</summary>
	/// <param name="k">A component.</param>
	public double AmplitudeError ( int k ) {

		int n = Components;
		// The unsigned compare rejects negative k as well as k ≥ n in one test.
		if ( (uint)k >= (uint)n ) throw new ArgumentOutOfRangeException( nameof( k ), k, $"not one of {n} lifetimes" );
		// The diagonal entry k·n + k of the row-major covariance is the variance of amplitude k.
		return Math.Sqrt( _covariance[ k * n + k ] );
	}



	/// <summary>
	/// The sum of the <see cref="Amplitudes">amplitudes</see> of the components with a lifetime in
	/// <c>[<paramref name="from" />, <paramref name="to" />]</c>, with its uncertainty.
	/// </summary>
	/// <param name="from">The lower lifetime.</param>
	/// <param name="to">The upper lifetime.</param>
	public (double, double) Integral ( double from, double to ) {
		var (lo, hi) = Range( from, to );
		return IntegralOver( lo, hi );
	}

	/// <summary>
	/// The <b>fraction</b> of the total amplitude that the components with a lifetime in
	/// <c>[<paramref name="from" />, <paramref name="to" />]</c> contribute, with its uncertainty.
	/// </summary>
	/// <param name="from">The lower lifetime.</param>
	/// <param name="to">The upper lifetime.</param>
	public (double, double) Fraction ( double from, double to ) {
		var (lo, hi) = Range( from, to );
		return FractionOver( lo, hi );
	}

	/// <summary>
	/// The <b>weighted average</b> of the <see cref="Lifetimes">lifetimes</see> of the components where the weights
	/// are the <see cref="Amplitudes">amplitudes</see> of the components—with its uncertainty
	/// —in the restriction to those with a lifetime in
	/// <c>[<paramref name="from" />, <paramref name="to" />]</c>.
	/// </summary>
	/// <param name="from">The lower lifetime.</param>
	/// <param name="to">The upper lifetime.</param>
	public (double, double) MeanLifetime ( double from, double to ) {
		var (lo, hi) = Range( from, to );
		return MeanLifetimeOver( lo, hi );
	}

	/// <summary>
	/// The <b>standard deviation</b> of the <see cref="Math.Log">logarithms</see> of the
	/// <see cref="Lifetimes">lifetimes</see> of the components with a lifetime in
	/// <c>[<paramref name="from" />, <paramref name="to" />]</c>, weighted by their amplitudes.
	/// It is zero if there are less than two components there.
	/// </summary>
	/// <param name="from">The lower lifetime.</param>
	/// <param name="to">The upper lifetime.</param>
	public double Breadth ( double from, double to ) {
		var (lo, hi) = Range( from, to );
		return BreadthOver( lo, hi );
	}



	/// <summary>
	/// Splits the spectrum into <see cref="LifetimeSpectrumPeak" />s by the
	/// <see cref="PeakRanges(ReadOnlySpan{Double})">peak ranges</see> of the
	/// <see cref="Amplitudes">amplitudes</see>.
	/// </summary>
	public LifetimeSpectrumPeak[] Peaks () {

		var rs = PeakRanges( _amplitudes );
		var peaks = new LifetimeSpectrumPeak[ rs.Length ];
		for ( int I = 0; I < rs.Length; I++ ) {
			var (lo, at, hi) = rs[ I ];
			// Peak ranges are inclusive, while the …Over helpers take an exclusive upper bound,
			// hence hi + 1.
			var (lifetime, lifetimeError) = MeanLifetimeOver( lo, hi + 1 );
			var (fraction, fractionError) = FractionOver( lo, hi + 1 );
			var (photons, photonsError) = IntegralOver( lo, hi + 1 );
			peaks[ I ] = new( lo, at, hi, lifetime, lifetimeError, fraction, fractionError, photons, photonsError, BreadthOver( lo, hi + 1 ) );
		}
		return peaks;
	}

	/// <summary>
	/// Finds the local maxima of the <paramref name="weights" /> and extends each to the
	/// runs that fall away from it on both sides.
	/// Only the maxima above <c>0.01</c> of the highest maximum are kept.
	/// Each range is the lower index, the index of the maximum and the upper index, inclusive.
	/// </summary>
	public static (int, int, int)[] PeakRanges ( ReadOnlySpan<double> weights ) {

		var ps = new List<(int, int, int)>();
		for ( int i = 1; i < weights.Length - 1; i++ ) {
			// Strictly above the left neighbour but at least the right one, so a flat top counts
			// once, at its leftmost index; the first and last index are never maxima.
			if ( weights[ i ] > weights[ i - 1 ] && weights[ i ] >= weights[ i + 1 ] ) {
				int lo = i;
				int hi = i;
				while ( lo > 0 && weights[ lo - 1 ] < weights[ lo ] ) lo--;
				while ( hi < weights.Length - 1 && weights[ hi + 1 ] <= weights[ hi ] ) hi++;
				ps.Add( (lo, i, hi) );
			}
		}

		double threshold = 0.0;
		// The cutoff is relative to the highest local maximum found, so scaling all weights leaves
		// the kept set unchanged; with no interior maximum the threshold stays zero and nothing is
		// kept.
		foreach ( var (_, at, _) in ps ) threshold = Math.Max( threshold, weights[ at ] );

		var rs = new List<(int, int, int)>();
		foreach ( var p in ps ) if ( weights[ p.Item2 ] > 0.01 * threshold ) rs.Add( p );
		return rs.ToArray();
	}



	/// <summary>Computes <see cref="Integral(Double, Double)" /> over the components from <paramref name="lo" /> to before <paramref name="hi" />.</summary>
	private (double, double) IntegralOver ( int lo, int hi ) {

		double[] mask = new double[ Components ];
		double integral = 0.0;
		for ( int i = lo; i < hi; i++ ) {
			integral += _amplitudes[ i ];
			// The mask marks the summed components, so the error is the spread of their sum
			// including covariances.
			mask[ i ] = 1.0;
		}
		return (integral, Spread( mask ));
	}

	/// <summary>Computes <see cref="Fraction(Double, Double)" /> over the components from <paramref name="lo" /> to before <paramref name="hi" />.</summary>
	private (double, double) FractionOver ( int lo, int hi ) {

		double part = 0.0;
		double total = 0.0;
		for ( int i = 0; i < Components; i++ ) {
			total += _amplitudes[ i ];
			if ( i >= lo && i < hi ) part += _amplitudes[ i ];
		}

		// The total runs over all components, not only the range; a zero total makes the fraction
		// NaN.
		double fraction = part / total;
		double[] ds = new double[ Components ];
		// Derivative of part/total with respect to each amplitude: (inRange − fraction)/total. For
		// 3 of 4 amplitudes with total 10 and part 6, in-range entries are 0.04 and the other is
		// −0.06.
		for ( int i = 0; i < ds.Length; i++ ) ds[ i ] = ( ( i >= lo && i < hi ? 1.0 : 0.0 ) - fraction ) / total;
		return (fraction, Spread( ds ));
	}

	/// <summary>Computes <see cref="MeanLifetime(Double, Double)" /> over the components from <paramref name="lo" /> to before <paramref name="hi" />.</summary>
	private (double, double) MeanLifetimeOver ( int lo, int hi ) {

		double part = 0.0;
		double weighted = 0.0;
		for ( int i = lo; i < hi; i++ ) {
			part += _amplitudes[ i ];
			weighted += _amplitudes[ i ] * _lifetimes[ i ];
		}

		// Range guarantees a non-empty range, but a zero amplitude sum still gives NaN.
		double mean = weighted / part;
		double[] ds = new double[ Components ];
		// Derivative of weighted/part with respect to each amplitude in range is (lifetime −
		// mean)/part; amplitudes outside the range do not enter the mean, so their entries stay
		// zero.
		for ( int i = lo; i < hi; i++ ) ds[ i ] = ( _lifetimes[ i ] - mean ) / part;
		return (mean, Spread( ds ));
	}

	/// <summary>Computes <see cref="Breadth(Double, Double)" /> over the components from <paramref name="lo" /> to before <paramref name="hi" />.</summary>
	private double BreadthOver ( int lo, int hi ) {

		double part = 0.0;
		double weighted = 0.0;
		double squared = 0.0;
		for ( int i = lo; i < hi; i++ ) {
			// The breadth is taken over log lifetimes, so it does not change when all lifetimes
			// are scaled by one factor; lifetimes must be positive.
			double lifetime = Math.Log( _lifetimes[ i ] );
			part += _amplitudes[ i ];
			weighted += _amplitudes[ i ] * lifetime;
			squared += _amplitudes[ i ] * lifetime * lifetime;
		}

		weighted /= part;
		// Var = E[x²] − E[x]², clamped at zero because cancellation can make it slightly negative;
		// a single component gives zero.
		return Math.Sqrt( Math.Max( 0.0, squared / part - weighted * weighted ) );
	}

	/// <summary>Computes the spread of the linear functional with the coefficients <paramref name="u" /> over the components—the square root of it times itself in <see cref="_covariance" />.</summary>
	private double Spread ( ReadOnlySpan<double> u ) {

		int n = Components;
		double variance = 0.0;
		for ( int i = 0; i < n; i++ ) {
			if ( u[ i ] != 0.0 ) {
				// Forms uᵀCu over the row-major n×n covariance; rows with a zero coefficient add
				// nothing and are skipped.
				for ( int k = 0; k < n; k++ ) variance += u[ i ] * u[ k ] * _covariance[ i * n + k ];
			}
		}
		// Rounding can leave a tiny negative variance, which is clamped to zero before the square
		// root.
		return Math.Sqrt( Math.Max( 0.0, variance ) );
	}

	/// <summary>The index range of the <see cref="_lifetimes">lifetimes</see> in <c>[<paramref name="from" />, <paramref name="to" />]</c>.</summary>
	private (int, int) Range ( double from, double to ) {

		// Written as !(from <= to) so that a NaN bound is rejected too.
		if ( !( from <= to ) ) throw new ArgumentException( $"[{from}, {to}] is empty", nameof( to ) );

		int lo = 0;
		int hi = Components;
		while ( lo < hi && _lifetimes[ lo ] < from ) lo++;
		while ( hi > lo && _lifetimes[ hi - 1 ] > to ) hi--;
		// An interval that falls between grid lifetimes holds no component and is rejected rather
		// than returning zero sums.
		if ( lo == hi ) throw new ArgumentException( $"no lifetime of the grid in [{from}, {to}]", nameof( from ) );
		return (lo, hi);
	}

}


/// <summary>
/// A spectral <b>peak</b> of a <see cref="LifetimeSpectrumFitResult" />:
/// The components from <see cref="Lo" /> to <see cref="Hi" /> of that fit which make up the
/// part of its spectrum around its maximum at <see cref="At" />.
/// </summary>
public readonly record struct LifetimeSpectrumPeak (

	int Lo,
	int At,
	int Hi,
	double Lifetime,
	double LifetimeError,
	double Fraction,
	double FractionError,
	double Photons,
	double PhotonsError,
	double Breadth

);
