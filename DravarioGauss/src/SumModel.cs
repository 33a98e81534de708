/*
 * Adds several models into one: the combined parameter vector is each part's parameters laid end
 * to end, and the value in each bin is the sum of the parts' values. The first part writes
 * straight into the caller's output. Each later part is evaluated into a scratch buffer owned by
 * the instance, and that buffer is then added bin by bin. For derivatives, each part gets only the
 * rows of the caller's matrix that match its own parameter slice. So the parts' rows never
 * overlap, and together they cover every row.
 */
using System.Diagnostics.CodeAnalysis;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// Several models summed: their parameter vectors laid end to end, their values added bin by
/// bin, and each part's derivatives written to its own rows.
/// </summary>
public sealed class SumModel : IModel
{
    /// <summary>
    /// The models to sum, in the order their parameters appear in the combined vector.
    /// </summary>
    readonly IModel[] _parts;
    /// <summary>
    /// The index in the combined vector where each part's parameters begin; for parts with 3 and 2
    /// parameters these are 0 and 3, and Parameters is 5.
    /// </summary>
    readonly int[] _offsets;
    /// <summary>
    /// One scratch row shared by every call on this instance; each part after the first writes its
    /// values here before they are added.
    /// </summary>
    readonly double[] _addend;

    /// <summary>Combine the given models; all must have the same bins.</summary>
    [SuppressMessage("Maintainability", "CA1062:Validate arguments of public methods", Justification = "Every element is checked first.")]
    public SumModel(params IModel[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Length == 0) throw new ArgumentException("No parts to sum.", nameof(parts));
        foreach (var part in parts) ArgumentNullException.ThrowIfNull(part, nameof(parts));

        // The parts array is copied, so later changes to the caller's array do not affect this
        // model.
        _parts = [.. parts];
        _offsets = new int[parts.Length];
        Bins = parts[0].Bins;
        for (var k = 0; k < parts.Length; k++)
        {
            if (parts[k].Bins != Bins) throw new ArgumentException("The parts' bins differ.", nameof(parts));
            // At this point Parameters holds the total of the earlier parts, which is exactly
            // where this part's slice begins.
            _offsets[k] = Parameters;
            Parameters += parts[k].Parameters;
        }

        _addend = new double[Bins];
    }

    /// <inheritdoc />
    public int Parameters { get; }
    /// <inheritdoc />
    public int Bins { get; }

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g)
    {
        ModelShape.Check(this, x, bins, g.Length);
        // Only the first g.Length entries of the scratch row are used, matching the number of bins
        // asked for.
        var addend = _addend.AsSpan(0, g.Length);
        _parts[0].Evaluate(Slice(x, 0), bins, g);
        for (var k = 1; k < _parts.Length; k++)
        {
            _parts[k].Evaluate(Slice(x, k), bins, addend);
            Add(addend, g);
        }
    }

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg)
    {
        ModelShape.Check(this, x, bins, g.Length);
        ModelShape.Check(this, dg, g.Length);
        var addend = _addend.AsSpan(0, g.Length);
        _parts[0].Evaluate(Slice(x, 0), bins, g, Rows(dg, 0));
        for (var k = 1; k < _parts.Length; k++)
        {
            _parts[k].Evaluate(Slice(x, k), bins, addend, Rows(dg, k));
            Add(addend, g);
        }
    }

    ReadOnlySpan<double> Slice(ReadOnlySpan<double> x, int k) => x.Slice(_offsets[k], _parts[k].Parameters);
    /// <summary>
    /// Gives part k the rows from its offset for its parameter count, so its derivatives are
    /// written directly into their place in the caller's matrix.
    /// </summary>
    Span2D<double> Rows(Span2D<double> dg, int k) => dg[new Range(_offsets[k], _offsets[k] + _parts[k].Parameters), ..];

    static void Add(ReadOnlySpan<double> addend, Span<double> g)
    {
        for (var b = 0; b < g.Length; b++) g[b] += addend[b];
    }
}
