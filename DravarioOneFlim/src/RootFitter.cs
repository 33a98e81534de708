namespace Dravario.One.Flim;

/// <summary>
/// The root fit: one region's pooled decay against one model. Pure 
/// numerics: the driver owns the source decays, the models and the 
/// reporting.
/// </summary>
internal sealed class RootFitter
{
	public int Threads
	{
		get => _spectrum.Threads;
		set => _spectrum.Threads = value;
	}


	private readonly TailFitter _tail = new();
	private readonly GaussIrfFitter _gauss = new();
	private readonly MeasuredIrfFitter _measured = new();
	private readonly SpectrumFitter _spectrum = new();


	/// <summary>
	/// Fit one region's pooled decay, with the spectrum fit behind when the 
	/// model asks for one.
	/// </summary>
	public FlimResult Fit(PooledDecay decay,
		FlimModel model, ResponseDecay? response, long start, long stop,
		Guid? recording, DtRange dtRange, RegionOutline? region,
		CancellationToken cancellation)
	{
		// Any kind other than Tail or GaussIrf goes to the measured fitter, the only one given the
		// response.
		var result = model.Kind switch
		{
			ModelKind.Tail => _tail.Fit(decay, model, start, stop,
				recording, dtRange, cancellation),

			ModelKind.GaussIrf => _gauss.Fit(decay, model, start, stop,
				recording, dtRange, cancellation),

			_ => _measured.Fit(decay, response, model, start, stop,
				recording, dtRange, cancellation),
		} with
		{
			Region = region,
			Photons = decay.Photons.Sum(n => (long)n),
		};

		if (model.Spectrum is { } grid)
		{
			result = result with
			{
				Spectrum = _spectrum.Fit(decay, result, grid, response, cancellation),
			};

			// Checked after the spectrum fit so a stop during it discards the result rather than
			// returning it as complete.
			cancellation.ThrowIfCancellationRequested();
		}

		return result;
	}
}
