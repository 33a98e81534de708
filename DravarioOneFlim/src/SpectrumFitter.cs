using System.Threading;
using Dravario.Gauss;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.One.Flim
{
	public sealed class SpectrumFitter
	{
		private readonly LifetimeSpectrumFit _fit = new LifetimeSpectrumFit();

		public int Threads { get; set; } = 1;

		// Null when there is nothing to fit against: a result with no exponential components.
		public FlimSpectrum? Fit(PooledDecay decay, FlimResult result, SpectrumGrid grid, ResponseDecay? response, CancellationToken ct)
		{
			// With no components there is no basis to build, so null stands for "nothing to fit".
			if(result.Components.Count == 0)
				return null;
			// [LifetimeSpectrumFit] works in the decay's own channel width.
			double tbin = decay.ChannelPicoseconds/1000.0;
			double[] taus = LifetimeSpectrumFit.Grid(grid.First/tbin, grid.Last/tbin, grid.Count);
			int size = taus.Length;
			// A response whose length differs from the decay's is left out.
			ResponseDecay? rd = response is not null && response.Decay.Photons.Length == decay.Photons.Length? response: null;
			FitBasis basis = FitBasis.Of(result, tbin, taus, rd);
			DoublingBins bins = basis.Bins;
			// The background span, when the model fits one, becomes a leading column of its own width.
			int backgroundTo = 0, backgroundFrom = 0;
			if(result.Model.Kind == ModelKind.Tail)
			{
				(int lo, int hi) = TailFitter.Channels(result.BackgroundSpan, tbin, 0, decay.Photons.Length);
				backgroundTo = hi;
				backgroundFrom = lo;
			}
			// An empty or inverted span adds no column, so the fitted bins start at index 0.
			int prefix = backgroundTo > backgroundFrom? 1: 0;
			int columns = bins.Count + prefix;
			int[] photons = new int[columns];
			double[] width = new double[columns];
			double[] shape = new double[size*columns];
			if(prefix > 0)
			{
				long background = 0;
				for(int i = backgroundFrom; i < backgroundTo; i++)
					background += decay.Photons[i];
				// The sum is kept in a long and checked on narrowing, so an overflowing count
				// throws instead of wrapping.
				photons[0] = checked((int)background);
				// The column's width is its channel count, so the fit can weigh it against the
				// doubling bins.
				width[0] = backgroundTo - backgroundFrom;
			}
			bins.Rebin(decay.Photons.AsSpan(basis.From, bins.Channels), photons.AsSpan(prefix));
			ReadOnlySpan2D<double> shapes = basis.Shapes;
			Span2D<double> table = shape.AsSpan().AsSpan2D(size, columns);
			for(int k = 0; k < bins.Count; k++)
			{
				width[prefix + k] = bins.Width(k);
				for(int t = 0; t < size; t++)
					// Rows are τ, columns are bins.
					table[t, prefix + k] = shapes[t, k];
			}
			// The grid back in nanoseconds for the result.
			double[] lifetimes = new double[size];
			for(int t = 0; t < size; t++)
				lifetimes[t] = taus[t]*tbin;
			_fit.Threads = Threads;
			LifetimeSpectrumFitResult fit;
			try
			{
				fit = _fit.Run(photons, table, taus, width, null, ct);
			}
			catch (ArgumentException e)
			{
				// A table the fit rejects is reported in the result rather than thrown; the taus are
				// still all there.
				string? name = e.ParamName;
				string explanation = name is not null? e.Message.Replace(" (Parameter '" + name + "')", ""): e.Message;
				double[] none = new double[size];
				Array.Fill(none, double.NaN);
				return new FlimSpectrum(new ValueList<double>(lifetimes), new ValueList<double>(none), new ValueList<double>(none),
					double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, explanation,
					new ValueList<SpectrumPeak>(Array.Empty<SpectrumPeak>()));
			}
			double[] weights = new double[size], errors = new double[size];
			for(int t = 0; t < size; t++)
			{
				weights[t] = fit.Amplitudes[t];
				errors[t] = fit.AmplitudeError(t);
			}
			// Deviance per degree of freedom left after the good measurements.
			double freedom = columns - fit.GoodMeasurements - 1;
			return new FlimSpectrum(new ValueList<double>(lifetimes), new ValueList<double>(weights), new ValueList<double>(errors),
				fit.Alpha, fit.GoodMeasurements, fit.Entropy, fit.LogEvidence, fit.Background, fit.BackgroundError,
				freedom > 0? fit.Deviance/freedom: double.NaN, fit.Termination.ToString(),
				new ValueList<SpectrumPeak>(fit.Peaks().Select(p => new SpectrumPeak(
					taus[p.Lo]*tbin, taus[p.Hi]*tbin, p.Lifetime*tbin, p.LifetimeError*tbin,
					p.Photons, p.PhotonsError, p.Fraction, p.FractionError, p.Breadth))));
		}
	}
}
