using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Collections;

/// <summary>
/// Values grouped by 2D bin: bin <c>y * XBins + x</c> holds the run from <see cref="Offsets"/>[bin] to
/// <see cref="Offsets"/>[bin + 1] of <see cref="Values"/>, sorted ascending. One axis serves x and y.
/// Filled once, then frozen; the pooled buffers go back on <see cref="Dispose"/>.
/// </summary>
public sealed class Sorted2D<T> : IDisposable where T : IComparable<T>
{
    private readonly BinAxis _axis;

    public Sorted2D(int min, int max, int bins)
    {
        _axis = new BinAxis(min, max, bins);
        XMin = YMin = min;
        XMax = YMax = max;
        XBins = YBins = bins;
        Offsets = new RentedArray<int>(bins * bins + 1);
    }

    public int XMin { get; }
    public int XMax { get; }
    public int YMin { get; }
    public int YMax { get; }
    public int XBins { get; }
    public int YBins { get; }

    /// <summary>Each bin's first value, then one entry past the last bin's.</summary>
    public RentedArray<int> Offsets { get; }

    public RentedArray<T> Values { get; private set; } = RentedArray<T>.Empty;

    /// <summary>The offsets as x by y bins.</summary>
    public Span2D<int> OffsetsSpan2D => Offsets.AsSpan2D(XBins, YBins);

    /// <summary>Set once filled; the values no longer change.</summary>
    public bool IsFrozen { get; private set; }

    /// <summary>
    /// Sorts the values by the bins their positions fall in, ascending within each bin; positions
    /// off the axis are dropped. Values must be ushort or uint.
    /// </summary>
    public void Fill(ReadOnlySpan<ushort> x, ReadOnlySpan<ushort> y, ReadOnlySpan<T> values, ParallelOptions options = null)
    {
        if (IsFrozen) throw new InvalidOperationException("Values are frozen.");
        if (x.Length != y.Length || x.Length != values.Length) throw new ArgumentException("x, y and values differ in length.");
        if (_axis.Affine is not { } map) throw new NotSupportedException($"The axis {XMin}..{XMax} in {XBins} bins has no whole bin width.");

        // The kernels count into the offsets.
        Offsets.Span.Clear();
        ref T first = ref MemoryMarshal.GetReference(values);
        if (typeof(T) == typeof(ushort))
            Sorted2DFill.Run<ushort, ushort, uint>(x, y, MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T, ushort>(ref first), values.Length),
                map, map, Offsets.Span, Rent<ushort>, options);
        else if (typeof(T) == typeof(uint))
            Sorted2DFill.Run<ushort, uint, ulong>(x, y, MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T, uint>(ref first), values.Length),
                map, map, Offsets.Span, Rent<uint>, options);
        else
            throw new NotSupportedException($"Values of {typeof(T).Name} are not sorted.");
        IsFrozen = true;
    }

    private TKey[] Rent<TKey>(int count)
    {
        var values = new RentedArray<T>(count);
        Values = values;
        return (TKey[])(object)values.Array;
    }

    public void Dispose()
    {
        Offsets.Dispose();
        Values.Dispose();
    }
}
