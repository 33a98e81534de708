using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// The one leaf that can name its field: it hands on the part of its input
/// the selector picks, named after that part.
/// </summary>
public sealed class SelectBot<TIn, TOut> : Bot
{
	private readonly string _part;
	private readonly Func<TIn, TOut> _select;

	public readonly Input<TIn> In;
	public readonly Output<TOut> Out;

	public SelectBot(string part, Func<TIn, TOut> select)
	{
		_part = part; _select = select;
		In = AddInput<TIn>("in");
		Out = AddOutput<TOut>("out");
	}

	public override string Name => "select:" + _part;

	protected override Task RunBot(CancellationToken cancellationToken)
	{
		// A null input gives the default of the output type rather than calling the selector.
		Out.Set(In.Value is { } v ? _select(v) : default);
		return Task.CompletedTask;
	}
}
