/*
 * Computes, for a tanh network with a single linear output, one residual per sample, namely the
 * network's output minus that sample's target. When a Jacobian is requested, it also fills that
 * sample's Jacobian row by backpropagation. All biases and weights sit in one flat vector, link by
 * link: first a link's biases, then its weight matrix. Run handles one block of at most 256
 * samples. It does a forward pass that stores each layer's outputs in a per-block Workspace, then
 * a backward pass that reuses the bias slots of the Jacobian row to hold the deltas.
 */
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// A multi-layer perceptron with hyperbolic-tangent hidden activations and a linear output,
/// fitted by plain least squares, with its exact gradient by backpropagation.  Layer sizes,
/// activations and sample count all live here, outside the optimizer.
/// </summary>
public sealed partial class Tanhinator : IResidualFunction
{
    /// <summary>
    /// The number of samples in one block; every Workspace buffer is sized for this many samples.
    /// </summary>
    const int Chunk = 256;

    readonly int[] _sizes;
    readonly int[] _biasOffsets;
    readonly int[] _weightOffsets;
    readonly double[] _inputs;
    readonly double[] _targets;
    readonly ParallelOptions? _parallel;

    /// <summary>The network's weight count.</summary>
    public int Weights { get; }
    /// <summary>The number of samples, and of residuals.</summary>
    public int Samples => _targets.Length;
    /// <summary>The number of workers each evaluation is split among.</summary>
    public int Threads { get; }

    int IResidualFunction.Parameters => Weights;
    int IResidualFunction.Residuals => Samples;

    /// <param name="layers">The layer sizes, input first and output last.</param>
    /// <param name="inputs">One column per sample.</param>
    /// <param name="targets">One per sample.</param>
    public Tanhinator(ReadOnlySpan<int> layers, ReadOnlySpan2D<double> inputs, ReadOnlySpan<double> targets, int threads = 1)
    {
        if (layers.IsEmpty || layers.IndexOfAnyInRange(int.MinValue, 0) >= 0)
            throw new ArgumentException("Layers are positive sizes, inputs first.");
        if (inputs.Rows != layers[0] || inputs.Cols != targets.Length)
            throw new ArgumentException("Inputs differ from layers and samples.");
        if (threads < 1) throw new ArgumentOutOfRangeException(nameof(threads), threads, "must be at least 1");

        // A single output unit is added to the sizes, so layers [2, 3] become sizes [2, 3, 1],
        // with two links.
        _sizes = [.. layers, 1];
        _inputs = new double[_sizes[0] * targets.Length];
        // The inputs are stored one sample after another, so each sample's input vector is one
        // contiguous run.
        for (var s = 0; s < targets.Length; s++) inputs.Col(s).CopyTo(_inputs.AsSpan(s * _sizes[0], _sizes[0]));
        _targets = targets.ToArray();

        var links = _sizes.Length - 1;
        _biasOffsets = new int[links];
        _weightOffsets = new int[links];
        var offset = 0;
        // For sizes [2, 3, 1]: link 0 has biases at 0 and weights at 3, and link 1 has its bias at
        // 9 and weights at 10, giving 13 in all. This matches WeightCount([2, 3]).
        for (var l = 0; l < links; l++)
        {
            _biasOffsets[l] = offset; offset += _sizes[l + 1];
            _weightOffsets[l] = offset; offset += _sizes[l + 1] * _sizes[l];
        }

        Weights = offset;
        Threads = threads;
        _parallel = threads > 1 ? new() { MaxDegreeOfParallelism = threads } : null;
    }

    /// <summary>The weight count of a network with the given layer sizes.</summary>
    public static int WeightCount(ReadOnlySpan<int> layers)
    {
        var count = 0;
        // Each layer contributes its size plus one bias, times the size of the next layer; after
        // the last listed layer comes the single output.
        for (var l = 0; l < layers.Length; l++) count += (layers[l] + 1) * (l + 1 < layers.Length ? layers[l + 1] : 1);
        return count;
    }

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r) => Evaluate(x, r, default, false);

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j) => Evaluate(x, r, j, true);

    /// <summary>
    /// Processes samples from chunk·256 up to the sample count. When pj is null, only residuals are
    /// written; otherwise each sample's Jacobian row starts at sample·stride.
    /// </summary>
    unsafe void Run(int chunk, Workspace w, double* px, double* pr, double* pj, int stride)
    {
        var weights = Weights;
        var links = _sizes.Length - 1;
        var parameters = new ReadOnlySpan<double>(px, weights);

        var first = chunk * Chunk;
        var last = Math.Min(Samples, first + Chunk);
        for (var sample = first; sample < last; sample++)
        {
            var local = sample - first;

            // Forward.
            for (var l = 0; l < links; l++)
            {
                var m = _sizes[l];
                var n = _sizes[l + 1];
                var input = Input(l, sample, local, w);
                var output = w.Outs[l + 1].AsSpan(local * n, n);
                var biases = parameters.Slice(_biasOffsets[l], n);
                var weightMatrix = parameters.Slice(_weightOffsets[l], n * m);
                for (var j = 0; j < n; j++)
                {
                    var acc = biases[j];
                    // Weights are stored by input: entry i·n + j links input i to output j.
                    for (var i = 0; i < m; i++) acc += weightMatrix[i * n + j] * input[i];
                    // Only the last link skips tanh, which keeps the network's output linear.
                    output[j] = l < links - 1 ? double.Tanh(acc) : acc;
                }
            }

            pr[sample] = w.Outs[links][local] - _targets[sample];
            if (pj == null) continue;

            // Backward, through the memoized derivative s = 1 - tanh²: σ = Σ(σ_next·W)·s.
            var derivative = new Span<double>(pj + (long)sample * stride, weights);
            // Because the output is linear, the residual's derivative with respect to the output
            // bias is 1. This value is the first delta.
            derivative[_biasOffsets[links - 1]] = 1;
            for (var l = links - 1; l >= 1; l--)
            {
                var inL = _sizes[l];
                var outL = _sizes[l + 1];
                var weightMatrix = parameters.Slice(_weightOffsets[l], outL * inL);
                var prev = w.Outs[l].AsSpan(local * inL, inL);
                var deltas = derivative.Slice(_biasOffsets[l], outL);
                var prevDelta = derivative.Slice(_biasOffsets[l - 1], inL);
                for (var i = 0; i < inL; i++)
                {
                    double acc = 0;
                    for (var j = 0; j < outL; j++) acc += weightMatrix[i * outL + j] * deltas[j];
                    // Here prev holds the tanh outputs feeding link l, so 1 − prev² is their tanh
                    // derivative.
                    prevDelta[i] = (1 - prev[i] * prev[i]) * acc;
                }
            }

            // Each weight's gradient is its output's delta times its input. Together with the bias
            // slots filled above, this writes every entry of the row, so the row needs no
            // clearing.
            for (var l = 0; l < links; l++)
            {
                var m = _sizes[l];
                var n = _sizes[l + 1];
                var input = Input(l, sample, local, w);
                var deltas = derivative.Slice(_biasOffsets[l], n);
                var gradient = derivative.Slice(_weightOffsets[l], n * m);
                for (var i = 0; i < m; i++)
                {
                    var value = input[i];
                    for (var j = 0; j < n; j++) gradient[i * n + j] = deltas[j] * value;
                }
            }
        }
    }

    /// <summary>
    /// Layer 0 is read from the stored inputs by global sample index, and deeper layers from the
    /// workspace by position within the block.
    /// </summary>
    ReadOnlySpan<double> Input(int l, int s, int local, Workspace w) =>
        l == 0 ? _inputs.AsSpan(s * _sizes[0], _sizes[0]) : w.Outs[l].AsSpan(local * _sizes[l], _sizes[l]);

    // The per-chunk workspace: layer outputs for each sample of the chunk.
    sealed class Workspace
    {
        public readonly double[][] Outs;

        public Workspace(int[] sizes)
        {
            Outs = new double[sizes.Length][];
            // Outs[0] is left unset because layer 0 always reads from the stored inputs.
            for (var l = 1; l < sizes.Length; l++) Outs[l] = new double[sizes[l] * Chunk];
        }
    }
}
