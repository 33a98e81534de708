using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>Given an overdetermined system of <c>m × n</c> linear equations of <c>n</c> unknowns, <c>X = A c</c>,
/// the least squares solution minimises the sum of squared residuals, <c>‖X − A c‖²</c>; the robust solution
/// reweights the rows by the size of their residuals, so that outliers pull less on the fit.</summary>
public static class LinearLeastSquares {
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>Fit <c>a · c = b</c>, <c>b</c> being an <c>a.Rows × k</c> matrix of right-hand sides (one column for
	/// an ordinary fit). The returned estimate is column-major, <c>a.Cols × k</c>, a column of it being the fit of the
	/// column of <c>b</c> over it. The matrix is factorised once for all columns.</summary>
	/// <exception cref="System.ArgumentException">if <paramref name="a"/> is empty, has fewer rows than columns, or
	/// holds a value that is not finite; if <paramref name="b"/> has no column, does not have one row per row of
	/// <paramref name="a"/>, or holds a value that is not finite; or if, with
	/// <see cref="LeastSquaresMethod.NormalEquations"/>, the normal equations are too near singular.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="method"/> is not defined.</exception>
	/// <exception cref="System.ArithmeticException">with <see cref="LeastSquaresMethod.Svd"/>, if the decomposition
	/// fails.</exception>
	public static double[] Solve(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b, LeastSquaresMethod method = LeastSquaresMethod.Qr) {
		Check(a, b);
		if(!Enum.IsDefined(method))
			throw new ArgumentOutOfRangeException(nameof(method), method, "no such method");
		var estimate = new double[a.Cols * b.Cols];
		// The estimate is column-major, a.Cols × b.Cols, so column i of x receives the fit of
		// column i of b, and every solver writes straight into the returned array.
		var x = estimate.AsSpan().AsSpan2D(a.Cols, b.Cols);

		switch(method) {
			case LeastSquaresMethod.Qr:
				SolveQr(a, b, x);
				break;
			case LeastSquaresMethod.Svd:
				SolveSvd(a, b, x);
				break;
			default:
				SolveNormal(a, b, x);
				break;
		}

		return estimate;
	}

	/// <summary>The same fit for a single set of observations, a single column of right-hand side.</summary>
	public static double[] Solve(ReadOnlySpan2D<double> a, ReadOnlySpan<double> b, LeastSquaresMethod method = LeastSquaresMethod.Qr)
		=> Solve(a, b.AsReadOnlySpan2D(b.Length, 1), method);
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>The design matrix of a polynomial fit, column-major, <c>x.Length × (degree + 1)</c>: column <c>j</c>
	/// holds <c>x^j</c>, or, for <see cref="PolynomialBasis"/> other than monomials, the Chebyshev polynomial
	/// <c>T_j(x)</c>.</summary>
	/// <exception cref="System.ArgumentException"><paramref name="x"/> is empty.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="degree"/> is below 1, or
	/// <paramref name="basis"/> is not defined.</exception>
	public static double[] Vandermonde(ReadOnlySpan<double> x, int degree, PolynomialBasis basis) {
		if(x.Length == 0)
			throw new ArgumentException("no points", nameof(x));
		if(degree < 1)
			throw new ArgumentOutOfRangeException(nameof(degree), degree, "must be >= 1");
		if(!Enum.IsDefined(basis))
			throw new ArgumentOutOfRangeException(nameof(basis), basis, "no such basis");

		int points     = x.Length;
		var vandermond = new double[points * (degree + 1)];
		// Column 0 holds ones and column 1 holds x in both bases, because T₀ = 1 and T₁ = x. With
		// degree 1 the loop below never runs.
		vandermond.AsSpan(0, points).Fill(1);
		x.CopyTo(vandermond.AsSpan(points, points));
		for (int column = 2; column <= degree; ++column) {
			var next    = vandermond.AsSpan(column * points, points);
			var current = vandermond.AsSpan((column - 1) * points, points);
			if(basis == PolynomialBasis.Monomial)
				for (int point = 0; point < points; ++point)
					next[point] = current[point] * x[point];
			else {
				// Chebyshev needs the two columns before this one, which is why the loop starts at
				// column 2.
				var below = vandermond.AsSpan((column - 2) * points, points);
				for (int point = 0; point < points; ++point)
					next[point] = current[point] * 2 * x[point] - below[point];
			}
		}
		return vandermond;
	}

	/// <summary>The least squares polynomial of the given <paramref name="degree"/> through the points
	/// <c>(x, y)</c>; the coefficients come in order of rising degree, in the chosen <paramref name="basis"/>.</summary>
	/// <exception cref="System.ArgumentException">if there are fewer points than the <paramref name="degree"/> needs, the
	/// sample carries a value that is not finite, or (with <paramref name="method"/> <see cref="LeastSquaresMethod.NormalEquations"/>) the fit is too
	/// near degenerate; or if <paramref name="x"/> and <paramref name="y"/> differ in length.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="degree"/> is below 1.</exception>
	public static double[] FitPolynomial(ReadOnlySpan<double> x, ReadOnlySpan<double> y, int degree, PolynomialBasis basis, LeastSquaresMethod method = LeastSquaresMethod.Qr)
		=> Solve(Design(x, y, degree, basis), y, method);
	// ---------------------------------------------------------------------------------------------------------------

	// The shared checks and the design matrix.
	static ReadOnlySpan2D<double> Design(ReadOnlySpan<double> x, ReadOnlySpan<double> y, int degree, PolynomialBasis basis) {
		if(x.Length != y.Length)
			throw new ArgumentException($"{x.Length} points against {y.Length} values", nameof(y));
		// Having too few points for degree + 1 columns is not caught here; Check in Solve rejects
		// it as fewer rows than columns.
		return Vandermonde(x, degree, basis).AsSpan().AsReadOnlySpan2D(x.Length, degree + 1);
	}
	// ---------------------------------------------------------------------------------------------------------------

	// QR with column pivoting, factorised once, then solved a right-hand side at a time.
	static void SolveQr(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b, Span2D<double> x) {
		var qr      = Copy(a);
		var tau     = new double[a.Cols];
		var perm    = new int[a.Cols];
		// The rank found here lets QRSolve handle dependent columns instead of dividing by a
		// near-zero diagonal.
		int rank    = MathX.QR(qr, tau, perm);

		var rhsArray = new double[a.Rows];
		for (int i = 0; i < b.Cols; ++i) {
			// Each column goes through a writable buffer, reused from one right-hand side to the
			// next, since b is read-only.
			b.Col(i).CopyTo(rhsArray);
			MathX.QRSolve(qr, tau, perm, rank, rhsArray, x.Col(i));
		}
	}
	// ---------------------------------------------------------------------------------------------------------------

	// The pivoted QR of a, then the SVD of its triangular factor R. The rank is cut from the singular values; each
	// right-hand side goes through Qᵀ, its first rows through the pseudo-inverse of R, and the result back through the
	// column permutation.
	static void SolveSvd(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b, Span2D<double> x) {
		int points = a.Rows;
		int cols   = a.Cols;
		var qr      = Copy(a);
		var tau     = new double[cols];
		var perm    = new int[cols];
		MathX.QR(qr, tau, perm);

		var uvt = new double[cols * cols].AsSpan().AsSpan2D(cols, cols);
		// Only R, the upper triangle of qr, is copied: rows 0..c of column c. Below the diagonal
		// qr holds the reflectors, and those entries of uvt stay zero from the fresh array.
		for (int c = 0; c < cols; ++c) {
			var source = qr.Col(c);
			source[..(c + 1)].CopyTo(uvt.Col(c));
		}

		var d = new double[cols];
		var v = new double[cols * cols].AsSpan().AsSpan2D(cols, cols);
		if(!MathX.Svd(uvt, d, v))
			throw new ArithmeticException("The matrix does not decompose.");
		// The rank cut depends on the number of rows as well as on the singular values.
		int rank = MathX.SvdRank(d, points);

		var rhsBuffer = new double[points];
		var fitted    = new double[cols];
		for (int i = 0; i < b.Cols; ++i) {
			b.Col(i).CopyTo(rhsBuffer);
			MathX.QRApplyQTranspose(qr, tau, rhsBuffer);
			// After Qᵀ, only the first cols rows meet R; the remaining rows are the part of b that
			// no fit can reach.
			MathX.SvdSolve(uvt, d, v, rank, rhsBuffer.AsSpan(0, cols), fitted);

			var column = x.Col(i);
			for (int c = 0; c < cols; ++c)
				column[perm[c]] = fitted[c];
		}
	}

	// The normal equations aᵀa x = aᵀb by Cholesky; only the lower triangle of the Gram matrix is filled.
	static void SolveNormal(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b, Span2D<double> x) {
		int cols  = a.Cols;
		var gramData  = new double[cols * cols];
		var gram      = gramData.AsSpan().AsSpan2D(cols, cols);
		for (int j = 0; j < cols; ++j)
			for (int i = j; i < cols; ++i)
				gram.UnsafeAt(i, j) = MathX.Dot(a.Col(i), a.Col(j));

		// 1e-11 is the tolerance handed to the Cholesky. If the factorisation fails, the caller is
		// told to use Qr or Svd, which tolerate rank deficiency.
		if(!MathX.Cholesky(gram, 1e-11))
			throw new ArgumentException("too near rank-deficient for the normal equations: Qr or Svd solves it", nameof(a));
		for (int c = 0; c < b.Cols; ++c) {
			var rhs = x.Col(c);
			// aᵀb is built in the output column, and CholeskySolve then overwrites it with the
			// solution.
			for (int j = 0; j < cols; ++j)
				rhs[j] = MathX.Dot(a.Col(j), b.Col(c));
			MathX.CholeskySolve(gram, rhs);
		}
	}

	// A copy of a, since the factorisations write over the matrix they factor.
	static Span2D<double> Copy(ReadOnlySpan2D<double> a) {
		var array = new double[a.Rows * a.Cols];
		var copy  = array.AsSpan().AsSpan2D(a.Rows, a.Cols);
		for (int c = 0; c < a.Cols; ++c)
			a.Col(c).CopyTo(copy.Col(c));
		return copy;
	}

	// -------------------------------------------------------------------------------------------------------------

	// The checks every method shares: a not empty and with no more columns than rows, b with at least one column
	// and one row per row of a, and every value of both finite.
	static void Check(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b) {
		if(a.Rows < 1 || a.Cols < 1)
			throw new ArgumentException($"an empty {a.Rows}×{a.Cols} matrix", nameof(a));
		if(b.Cols < 1)
			throw new ArgumentException("no right-hand side", nameof(b));
		// With fewer rows than unknowns the system is underdetermined, which none of the methods
		// accepts.
		if(a.Rows < a.Cols)
			throw new ArgumentException($"{a.Rows} rows under {a.Cols} unknowns", nameof(a));
		if(b.Rows != a.Rows)
			throw new ArgumentException($"{b.Rows} right-hand side rows against {a.Rows} in the matrix", nameof(b));

		Finite(a, nameof(a));
		Finite(b, nameof(b));
	}

	static void Finite(ReadOnlySpan2D<double> m, string name) {
		for (int c = 0; c < m.Cols; ++c) {
			var column = m.Col(c);
			for (int i = 0; i < column.Length; ++i)
				if(!double.IsFinite(column[i]))
					throw new ArgumentException($"not finite in column {c}", name);
		}
	}
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>The robust fit of every column of <paramref name="b"/>, each from the same <paramref name="a"/>, which
	/// is factored once for however many there are: iteratively reweighted least squares, the residuals adjusted for
	/// their leverage and scaled by their median absolute deviation before the <paramref name="weight"/> function is
	/// applied. The returned estimate is column-major, a column of it being the fit of the column of
	/// <paramref name="b"/> over it; coefficients of columns the factorisation finds dependent are zero.</summary>
	/// <exception cref="System.ArgumentException">if <paramref name="a"/> is empty, has fewer rows than columns, or
	/// holds a value that is not finite; or if <paramref name="b"/> has no column, does not have one row per row of
	/// <paramref name="a"/>, or holds a value that is not finite.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="weight"/> is not defined.</exception>
	public static double[] SolveRobust(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> b, RobustWeight weight = RobustWeight.Bisquare) {
		Check(a, b);
		if(!Enum.IsDefined(weight))
			throw new ArgumentOutOfRangeException(nameof(weight), weight, "no such weight function");
		var estimate = new double[a.Cols * b.Cols];

		var fit = new RobustFit(a, weight);
		for (int c = 0; c < b.Cols; ++c)
			fit.Solve(b.Col(c), estimate.AsSpan(c * a.Cols, a.Cols));

		return estimate;
	}

	/// <summary>The same fit for a single set of observations, a single column of right-hand side.</summary>
	public static double[] SolveRobust(ReadOnlySpan2D<double> a, ReadOnlySpan<double> b, RobustWeight weight = RobustWeight.Bisquare)
		=> SolveRobust(a, b.AsReadOnlySpan2D(b.Length, 1), weight);
	// ---------------------------------------------------------------------------------------------------------------

	/// <summary>The robust polynomial of the given <paramref name="degree"/> through the points <c>(x, y)</c>; the
	/// coefficients come in order of rising degree, in the chosen <paramref name="basis"/>.</summary>
	/// <exception cref="System.ArgumentException">if there are fewer points than the <paramref name="degree"/> needs,
	/// the sample carries a value that is not finite, or <paramref name="x"/> and <paramref name="y"/> differ in
	/// length.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="degree"/> is below 1.</exception>
	public static double[] FitPolynomialRobust(ReadOnlySpan<double> x, ReadOnlySpan<double> y, int degree, PolynomialBasis basis, RobustWeight weight = RobustWeight.Bisquare) {
		return SolveRobust(Design(x, y, degree, basis), y, weight);
	}
	// ---------------------------------------------------------------------------------------------------------------

	// The leverage of each row, hᵢᵢ the diagonal of the projection onto the kept columns, from the R of the pivoted
	// QR: the permuted columns are carried through R⁻¹ a column at a time and their squares summed per row. Written
	// to adjust as 1/√(1 − hᵢᵢ), hᵢᵢ capped below one.
	static void Leverage(ReadOnlySpan2D<double> a, ReadOnlySpan2D<double> qr, ReadOnlySpan<int> permutation, int rank, Span<double> adjust) {
		int rows = a.Rows;
		var weightedArray = new double[rows * rank];
		var weighted = weightedArray.AsSpan().AsSpan2D(rows, rank);
		adjust.Clear();
		for (int c = 0; c < rank; ++c) {
			var column  = weighted.Col(c);
			a.Col(permutation[c]).CopyTo(column);
			var rColumn = qr.Col(c);
			// Subtracting the earlier columns with R's entries above the diagonal and then
			// dividing by its diagonal solves against R column by column. The columns of weighted
			// become orthonormal, and their squares per row sum to hᵢᵢ.
			for (int k = 0; k < c; ++k)
				MathX.Axpy(-rColumn[k], weighted.Col(k), column);
			for (int i = 0; i < rows; ++i) {
				column[i] /= rColumn[c];
				adjust[i] += column[i] * column[i];
			}
		}

		for (int i = 0; i < rows; ++i)
			adjust[i] = 1 / Math.Sqrt(1 - Math.Min(0.9999, adjust[i]));
	}

	// The median absolute deviation, normalised to the standard deviation of Gaussian data, the p − 1 smallest
	// magnitudes left out; sorted is scratch for the magnitudes.
	static double Mad(ReadOnlySpan<double> r, int p, Span<double> sorted) {
		for (int i = 0; i < r.Length; ++i)
			sorted[i] = Math.Abs(r[i]);
		sorted.Sort();

		// A fit with p coefficients can drive up to p − 1 residuals to near zero, which would pull
		// the median down. For example, 10 residuals with p = 3 trim 2, leaving n = 8 and k = 6,
		// so the result is the mean of sorted[5] and sorted[6], divided by 0.6745.
		int trim = Math.Max(1, p) - 1;
		int n    = r.Length - trim;
		int k    = trim + n / 2;
		return (n % 2 == 1 ? sorted[k] : 0.5 * (sorted[k - 1] + sorted[k])) / 0.6745;
	}

	// The weights on the adjusted residuals, in place, as square roots to multiply straight into the rows of the
	// system; z is the residual over the scale times each function's tuning constant.
	static void Weigh(RobustWeight weight, double scale, Span<double> w) {
		switch (weight) {
			case RobustWeight.Andrews: {
				// w² = sin(z)/z inside π, zero beyond; c = 1.339
				const double calibre = 1.339;
				double shrink = 1 / (scale * calibre);
				for (int i = 0; i < w.Length; ++i) {
					double z = Math.Abs(shrink * w[i]);
					// sin(z)/z → 1 at zero; the floor keeps the weight at its limit rather than 0/0
					z = Math.Max(z, 1.4901161193847656e-08);
					w[i] = z < Math.PI ? Math.Sqrt(Math.Sin(z) / z) : 0;
				}
				break;
			}
			case RobustWeight.Cauchy: {
				// w² = 1/(1 + z²), c = 2.385, never zero
				for (int i = 0; i < w.Length; ++i) {
					double z = (1 / (scale * 2.385)) * w[i];
					w[i] = Math.Sqrt(1 / (1 + z * z));
				}
				break;
			}
			case RobustWeight.Fair: {
				// w² = 1/(1 + |z|), c = 1.4
				const double calibre = 1.4;
				double shrink = 1 / (scale * calibre);
				for (int i = 0; i < w.Length; ++i)
					w[i] = Math.Sqrt(1 / (1 + Math.Abs(shrink * w[i])));
				break;
			}
			case RobustWeight.Huber: {
				// w² = min(1, 1/|z|), c = 1.345
				double shrink = 1 / (scale * 1.345);
				for (int i = 0; i < w.Length; ++i) {
					double z = Math.Abs(shrink * w[i]);
					// Inside the tuning constant a residual keeps full weight; beyond it the
					// weight falls off as 1/√|z|.
					w[i] = z <= 1 ? 1 : 1 / Math.Sqrt(z); // min(1, 1/√z)
				}
				break;
			}
			case RobustWeight.Logistic: {
				// w² = tanh(z)/z, c = 1.205, never zero
				const double calibre = 1.205;
				double shrink = 1 / (scale * calibre);
				for (int i = 0; i < w.Length; ++i) {
					double z = Math.Max(Math.Abs(shrink * w[i]), 1.4901161193847656e-08);
					w[i] = Math.Sqrt(Math.Tanh(z) / z);
				}
				break;
			}
			case RobustWeight.Talwar: {
				// w = 1 inside |z| < 1, 0 beyond; c = 2.795
				const double calibre = 2.795;
				double shrink = 1 / (scale * calibre);
				for (int i = 0; i < w.Length; ++i)
					w[i] = Math.Abs(shrink * w[i]) < 1 ? 1 : 0;
				break;
			}
			case RobustWeight.Welsch: {
				// w = exp(−z²/2), c = 2.985, never zero
				const double calibre = 2.985;
				double shrink = 1 / (scale * calibre);
				for (int i = 0; i < w.Length; ++i) {
					double z = shrink * w[i];
					w[i] = Math.Exp(-z * z / 2);
				}
				break;
			}
			default: { // Bisquare
				double shrink = 1 / (scale * 4.685);
				for (int i = 0; i < w.Length; ++i) {
					double z = shrink * w[i];
					// Residuals at or beyond 4.685 scales get weight zero, so their rows drop out
					// of the weighted system.
					w[i] = Math.Abs(z) < 1 ? 1 - z * z : 0; // the square root of the bisquare weight (1 − z²)²
				}
				break;
			}
		}
	}

	// Whether the last pass moved no coefficient by more than a relative √ε.
	static bool Settled(ReadOnlySpan<double> z, ReadOnlySpan<double> previous) {
		for (int i = 0; i < z.Length; ++i) {
			// The test is relative to the larger magnitude. Two exact zeros count as settled,
			// because their difference of 0 is not greater than 0.
			double scale = Math.Max(Math.Abs(z[i]), Math.Abs(previous[i]));
			if(Math.Abs(z[i] - previous[i]) > 1.4901161193847656e-08 * scale)
				return false;
		}
		return true;
	}
	// ---------------------------------------------------------------------------------------------------------------

	// The sample standard deviation.
	static double StandardDeviation(ReadOnlySpan<double> x) {
		double mean = 0;
		foreach (double value in x) mean += value;
		mean /= x.Length;

		double sigma = 0;
		foreach (double value in x) {
			double diff = value - mean;
			sigma += diff * diff;
		}

		// Dividing by n − 1 makes this the sample estimate.
		return Math.Sqrt(sigma / (x.Length - 1));
	}
	/// <summary>A robust fit over one matrix, factored once for every column and every pass of the reweighting.</summary>
	sealed class RobustFit {
		readonly RobustWeight _weight;
		readonly int _rows;
		readonly int _cols;
		/// <summary>The rank the pivoted QR of <c>a</c> finds.</summary>
		readonly int _rank;
		readonly double[] _least;
		readonly double[] _tau;
		/// <summary>The <see cref="_rank"/> columns of <c>a</c> the factorisation keeps, one after another.</summary>
		readonly double[] _kept;
		/// <summary>The weighted system each pass rebuilds.</summary>
		readonly double[] _weighted;
		readonly int[] _permutation;
		/// <summary>The kept columns' indices, ascending.</summary>
		readonly int[] _keptColumns;
		readonly int[] _fitPermutation;
		readonly double[] _adjust;
		readonly double[] _residual;
		readonly double[] _sorted;
		readonly double[] _rhs;
		readonly double[] _fitTau;
		readonly double[] _z;
		readonly double[] _previous;

		public RobustFit(ReadOnlySpan2D<double> a, RobustWeight weight) {
			_weight = weight;

			int rows = _rows = a.Rows;
			int cols = _cols = a.Cols;
			_least = new double[rows * cols];
			var least = _least.AsSpan().AsSpan2D(rows, cols);
			for (int c = 0; c < cols; ++c)
				a.Col(c).CopyTo(least.Col(c));
			_tau         = new double[cols];
			_permutation = new int[cols];
			int rank     = _rank = MathX.QR(least, _tau, _permutation);
			// The kept indices are sorted so that z, _kept and the write-back in Solve share one
			// ascending order of columns.
			_keptColumns = _permutation[..rank];
			_keptColumns.AsSpan().Sort();
			_kept = new double[rows * rank];
			for (int c = 0; c < rank; ++c)
				a.Col(_keptColumns[c]).CopyTo(_kept.AsSpan(c * rows, rows));

			_adjust = new double[rows];
			// Leverage comes from the unweighted a and is computed once; every pass reuses it.
			LinearLeastSquares.Leverage(a, least, _permutation, rank, _adjust);

			_weighted       = new double[rows * rank];
			_fitTau         = new double[rank];
			_fitPermutation = new int[rank];
			_residual       = new double[rows];
			_sorted         = new double[rows];
			_rhs            = new double[rows];
			_z              = new double[rank];
			_previous       = new double[rank];
		}

		/// <param name="b">The column's right-hand side.</param>
		/// <param name="x">Where the fit of the column goes; the coefficients of columns not kept are zero.</param>
		public void Solve(ReadOnlySpan<double> b, Span<double> x) {
			int rows = _rows;
			int cols = _rank;
			var a    = _kept.AsSpan().AsSpan2D(rows, cols);

			// The start: the plain least squares solution, restricted to the kept columns.
			b.CopyTo(_rhs);
			// QRSolve is cut to the rank, so it writes coefficients at their original column
			// positions. The loop below gathers the kept ones into z.
			MathX.QRSolve(_least.AsSpan().AsSpan2D(rows, _cols), _tau, _permutation, cols, _rhs, x);
			var z = _z.AsSpan();
			for (int c = 0; c < cols; ++c)
				z[c] = x[_keptColumns[c]];

			// The floor under the robust scale, so that a perfect fit does not divide by zero.
			double norm = 1e-6 * StandardDeviation(b);
			// If b is constant, its standard deviation is zero, and the floor falls back to 1.
			if(norm == 0)
				norm = 1;

			// The trim for Mad starts at the rank of a and afterwards follows the rank of each
			// weighted factorisation.
			int rank = cols;

			// Reweighting, at most 50 passes.
			for (int iter = 0; iter < 50; ++iter) {
				var residual = _residual.AsSpan();

				// The residuals under the current fit, adjusted for their leverage.
				b.CopyTo(residual);
				for (int c = 0; c < cols; ++c)
					MathX.Axpy(-z[c], a.Col(c), residual);
				for (int i = 0; i < rows; ++i)
					residual[i] *= _adjust[i];

				// Their robust scale, and the weights on them, in place.
				double scale = Math.Max(norm, LinearLeastSquares.Mad(residual, rank, _sorted));
				// From here on, residual holds square-rooted weights rather than residuals.
				LinearLeastSquares.Weigh(_weight, scale, residual);

				// The weighted system.
				var weighted = _weighted.AsSpan().AsSpan2D(rows, cols);
				for (int c = 0; c < cols; ++c) {
					var fitted  = a.Col(c);
					var span    = weighted.Col(c);
					for (int i = 0; i < rows; ++i)
						span[i] = fitted[i] * residual[i];
				}

				// The weighted observations.
				for (int i = 0; i < rows; ++i)
					_rhs[i] = b[i] * residual[i];

				z.CopyTo(_previous);
				// The weighted matrix is factored afresh every pass. Rows with zero weight can
				// lower its rank, and that lower rank cuts the next solve.
				rank = MathX.QR(weighted, _fitTau, _fitPermutation);

				MathX.QRSolve(weighted, _fitTau, _fitPermutation, rank, _rhs, z);
				// If the loop never settles, the fit of the 50th pass is returned.
				if(LinearLeastSquares.Settled(z, _previous))
					break;
			}

			// Written back into the kept columns' places, the others zero.
			x.Clear();
			for (int c = 0; c < cols; ++c)
				x[_keptColumns[c]] = z[c];
		}
	}
}
