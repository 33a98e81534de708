namespace Dravario.Gauss;

/// <summary>
/// An immutable box of lower and upper bounds, one pair per parameter; a parameter whose bounds meet is held.
/// </summary>
public sealed class Bounds
{
    /// <exception cref="ArgumentException">The sides differ in length, or a lower bound is NaN or above its upper.</exception>
    public Bounds(ReadOnlySpan<double> lower, ReadOnlySpan<double> upper)
    {
        if (lower.Length != upper.Length)
            throw new ArgumentException($"{lower.Length} lower bounds against {upper.Length} upper", nameof(upper));
        for (int i = 0; i < lower.Length; i++)
            if (!(lower[i] <= upper[i]))
                throw new ArgumentException($"bound {i} is not an interval: [{lower[i]}, {upper[i]}]", nameof(lower));
        Lower = lower.ToArray();
        Upper = upper.ToArray();
    }

    /// <summary>The lower bounds; not to be written.</summary>
    public double[] Lower { get; }

    /// <summary>The upper bounds; not to be written.</summary>
    public double[] Upper { get; }

    /// <summary>The number of parameters.</summary>
    public int Count => Lower.Length;

    /// <summary>Whether parameter <paramref name="i"/> is held, its bounds equal.</summary>
    public bool IsHeld(int i) => Lower[i] == Upper[i];

    /// <summary>Whether every value lies within its bounds.</summary>
    public bool Contains(ReadOnlySpan<double> values)
    {
        if (values.Length != Count) throw new ArgumentException($"{values.Length} values for {Count} bounds", nameof(values));
        for (int i = 0; i < values.Length; i++)
            if (!(values[i] >= Lower[i] && values[i] <= Upper[i])) return false;
        return true;
    }

    /// <summary><paramref name="value"/> clamped into the bounds of parameter <paramref name="i"/>.</summary>
    public double Clamp(int i, double value) => Math.Clamp(value, Lower[i], Upper[i]);

    /// <summary>A copy of the box with parameter <paramref name="i"/> held at <paramref name="value"/>.</summary>
    public Bounds Hold(int i, double value)
    {
        var lower = (double[])Lower.Clone();
        var upper = (double[])Upper.Clone();
        lower[i] = upper[i] = value;
        return new Bounds(lower, upper);
    }
}
