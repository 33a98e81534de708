using Dravario.Forky;
using Dravario.Gauss;

namespace Dravario.One.Flim;

/// <summary>
/// One recording's timeline, parsed once: what a fit fits against.
/// </summary>
public sealed record ResponseDecay(string Name, long Photons, PooledDecay Decay, double Floor);

/// <summary>
/// Any recording pooled whole as the instrument response's histogram, read
/// on the TDC channel asked for – channel one at the least. A file that
/// cannot be read is reported as the problem instead.
/// </summary>
public sealed class ResponseBot : Bot
{
	private const int Chunk = 1 << 24;

	public readonly Input<RecordingReference> Reference;
	public readonly Input<int> Attempt;
	public readonly Input<Recording> Recording;
	public readonly Input<int> TdcChannel;
	public readonly Output<ResponseDecay> Response;
	public readonly Output<string> Problem;

	public ResponseBot()
	{
		Reference = AddInput<RecordingReference>("reference");
		Attempt = AddInput<int>("attempt");
		Recording = AddInput<Recording>("recording");
		TdcChannel = AddInput<int>("tdc channel");
		Response = AddOutput<ResponseDecay>("response");
		Problem = AddOutput<string>("problem");
	}

	protected override Task RunBot(CancellationToken cancellationToken)
	{
		ResponseDecay response = null;
		string problem = null;
		var reference = Reference.Value;
		if (reference != null)
		try
		{
			// A TDC channel below one is raised to one before reading.
			response = Read(reference, Recording.Value,
				Math.Max(1, TdcChannel.Value), new ParallelOptions
				{
					CancellationToken = cancellationToken
				});
		}
		catch (Exception x) when (x is IOException or InvalidDataException
			or UnauthorizedAccessException) { problem = x.Message; }
		// Both outputs are always set, so a stale response or problem from an earlier run never
		// survives: at most one of them is non-null.
		Response.Set(response);
		Problem.Set(problem);
		return Task.CompletedTask;
	}

	/// <summary>
	/// One recording opened through the parse, and closed again. A
	/// <paramref name="decay"/> given must be timed the same way: both TDC
	/// stamped or both not, with as many channels, and without a TDC the
	/// same channel width.
	/// </summary>
	public static ResponseDecay Read(RecordingReference reference,
		Recording decay, int tdcChannel,
		ParallelOptions options = null, int chunk = Chunk)
	{
		// Whatever follows, the checked file is closed in the finally block.
		var held = RecordingFile.Checked(reference);
		try
		{
			var name = Path.GetFileName(held.Path);
			// Channel width is compared only without a TDC, because TDC stamps carry no fixed
			// channel width to match.
			if (decay != null && (decay.Tdc != held.Tdc ||
				decay.Channels != held.Channels ||
				(!decay.Tdc && decay.ChannelPicoseconds !=
				held.ChannelPicoseconds)))
				throw new InvalidDataException(name + " is not timed as the " +
					"decay is: " + Timed(held) + " against " + Timed(decay));
			var counts = DecayBot.PoolWhole(held, tdcChannel, options, chunk);
			// The floor is derived from the pooled photons, so it always describes the histogram
			// stored beside it.
			return new ResponseDecay(name, held.PhotonCount, counts,
				MeasuredIrfFitter.Floor(counts.Photons));
		}
		finally { held.Close(); }
	}

	private static string Timed(Recording r) =>
		r.Tdc ? "a TDC's stamps" : r.Channels + " channels of " +
			r.ChannelPicoseconds + " ps";
}
