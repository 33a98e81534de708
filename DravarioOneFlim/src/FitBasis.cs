using Dravario.Gauss;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.One.Flim;

/// <summary>
/// What a completed fit binned over, ready for a chart: where the bins
/// start, the bins themselves and one decay shape per lifetime.
/// </summary>
public sealed class FitBasis
{
	private const int BinsPerWidth = 16;

	private readonly double[] _shapes;

	private FitBasis(int from, DoublingBins bins, ReadOnlySpan2D<double> shapes)
	{
		From = from;
		Bins = bins;
		Lifetimes = shapes.Rows;
		_shapes = new double[shapes.Rows * shapes.Cols];
		var span = _shapes.AsSpan().AsSpan2D(shapes.Rows, shapes.Cols);
		// Copied cell by cell into owned storage, so the basis outlives the span it was built
		// from.
		for (int c = 0; c < shapes.Cols; c++)
			for (int l = 0; l < shapes.Rows; l++) span[l, c] = shapes[l, c];
	}

	/// <summary>The bin the basis' first bin starts at.</summary>
	public int From { get; }

	/// <summary>The gated re-bins over the window.</summary>
	public DoublingBins Bins { get; }

	/// <summary>The lifetimes each shape is the decay for.</summary>
	public int Lifetimes { get; }

	/// <summary>
	/// The basis as fitted, one row per lifetime, one column per bin.
	/// </summary>
	public ReadOnlySpan2D<double> Shapes => _shapes.AsSpan().AsReadOnlySpan2D(
		Lifetimes, Bins.Count);

	/// <summary>
	/// The bins to fit and chart over, within the result's window or else its
	/// tail span: from where the measured response has risen for a measured
	/// fit, from where the fitted gaussian response has risen when there is a
	/// window, and otherwise from the window's start as a plain tail.
	/// </summary>
	public static FitBasis Of(FlimResult result, double ns,
		ReadOnlySpan<double> taus, ResponseDecay measured)
	{
		var window = result.Window ?? result.TailSpan;
		// Window bounds are rounded to whole bins; the count is the difference of the rounded
		// ends, not the rounded width.
		var from = (int)Math.Round(window.From / ns);
		var count = (int)Math.Round(window.To / ns) - from;
		if (result.Model.Kind == ModelKind.MeasuredIrf && measured != null)
		{
			// the response's counts over the window, less its floor; the
			// basis starts where they have risen
			var counts = MeasuredIrfFitter.Counts(measured.Decay,
				new(from, from + count),
				result.Model.ResponseFloor ?? measured.Floor);
			var offset = GaussIrfFitter.Risen(counts);
			var irf = new MeasuredIrf(counts.AsSpan(offset));
			var bins = new DoublingBins(count - offset, BinsPerWidth,
				Math.Clamp(GaussIrfFitter.Passed(counts) - offset
					+ (int)Math.Ceiling(result.Shift / ns), 0,
					count - offset));
			return new(from + offset, bins,
				MeasuredIrfDecayFit.Basis(irf, result.Shift / ns,
					result.ReferenceLifetime / ns, taus, bins));
		}
		if (result.Window is not null
			&& result.Model.Irf is { } fitted)
		{
			// the fitted response rendered over the window, shifted as fitted,
			// shows where it has risen; the basis starts there, with the
			// response taken from that bin on and unshifted
			var wide = GaussIrfFitter.Irf(fitted, ns, from, result.Shift / ns);
			var gate = new double[count];
			GaussIrfFit.Model(wide, 0, 1, gate);
			var offset = GaussIrfFitter.Risen(gate);
			// The response is rebuilt from the risen bin with no shift, because the shift is
			// passed to the basis separately and would otherwise be applied twice.
			var irf = GaussIrfFitter.Irf(fitted, ns, from + offset, 0);
			var bins = new DoublingBins(count - offset, BinsPerWidth,
				Math.Max(0, GaussIrfFitter.Passed(gate) - offset));
			return new(from + offset, bins,
				GaussIrfDecayFit.Basis(irf, result.Shift / ns, taus, bins));
		}
		// The plain tail starts at the window's start, ungated, with offset zero.
		return new(from, new(count, BinsPerWidth, 0),
			ExpTailFit.Basis(taus, new DoublingBins(count, BinsPerWidth, 0)));
	}
}
