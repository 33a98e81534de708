using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// Fitting a network to a set of points.  Everything problem-specific lives in the objective
/// function; everything about how the search is conducted lives in `Options`.
/// </summary>
public static class TanhinatorTrainer
{
    /// <summary>
    /// The default tuning for training a network.
    /// </summary>
    public static LevenbergMarquardtOptions Options { get; } = LevenbergMarquardtOptions.Default with
    {
        MaxIterations = 100,
        NonmonotonicSteps = 5,
    };

    /// <summary>
    /// Fit a network's weights, in place, to the given samples.
    /// </summary>
    public static FitOutcome Train(ReadOnlySpan<int> layers, Span<double> weights, ReadOnlySpan2D<double> inputs, ReadOnlySpan<double> targets, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? progress = null)
    {
        options ??= Options;
        // The network copies inputs and targets, so the caller's arrays are not held past this
        // call.
        var net = new Tanhinator(layers, inputs, targets, options.Threads);
        return LevenbergMarquardt.Minimize(net, weights, options: options, ct: ct, progress: progress);
    }
}
