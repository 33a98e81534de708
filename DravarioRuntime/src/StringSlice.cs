/*
 * Wraps a string with a start and length, so slicing, comparing, hashing and searching work on
 * that range through AsSpan without allocating a substring. The constructor checks the bounds, and
 * the range indexer builds new slices through it relative to _start, so each slice stays inside
 * _value. Only ToString and the conversion to string copy characters.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dravario.Runtime;

/// <summary>
/// Slices the string instead of copying it.
/// </summary>
public readonly struct StringSlice : IComparable<StringSlice>, IComparable<string>, 
    IEquatable<StringSlice>, IEquatable<string>
{
    private readonly string _value;
    private readonly int _start;
    private readonly int _length;

    public string Value => _value;
    public int Start => _start;
    public int Length => _length;

    /// <summary>
    /// Gets the character at the specified index within the substring.
    /// </summary>
    public char this[int index] => _value[_start + index];

    /// <summary>
    /// Gets a substring from the current substring using the specified range.
    /// </summary>
    public StringSlice this[Range range] {
        get {
            // The range resolves against _length and is then shifted by _start. For a slice
            // starting at 4 with length 6, [1..3] gives start 5 and length 2.
            var (offset, length) = range.GetOffsetAndLength(_length);
            return new StringSlice(_value, _start + offset, length);
        }
    }

    /// <summary>
    /// Returns a read-only span representing the current substring.
    /// </summary>
    public ReadOnlySpan<char> AsSpan() => _value.AsSpan(_start, _length);

    public StringSlice(string value) : this(value, 0, value.Length) { }

    public StringSlice(string value, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (start < 0)
            throw new ArgumentOutOfRangeException(nameof(start), "Start index cannot be negative.");

        if (length < 0)
            throw new ArgumentOutOfRangeException(nameof(length), "Length cannot be negative.");

        // Together with the two checks above, this keeps the slice inside value. A length of zero
        // at start == value.Length is allowed and gives an empty slice.
        if (start + length > value.Length)
            throw new ArgumentOutOfRangeException(nameof(length), "Start index and length must refer to a location within the string.");

        _value = value;
        _start = start;
        _length = length;
    }

    public static implicit operator StringSlice(string value) => new(value);
    public static implicit operator string(StringSlice slice) => slice.ToString();

    public override string ToString() => _value.Substring(_start, _length);

    /// <summary>
    /// A null string gives -1, ranking this slice before it.
    /// </summary>
    public int CompareTo(string? other) => (other is not null) ? CompareTo(other, StringComparison.Ordinal) : -1;
    public int CompareTo(StringSlice other) => CompareTo(other, StringComparison.Ordinal);
    /// <summary>
    /// Comparison uses only the characters in range under the given StringComparison, ignoring
    /// Start and Value.
    /// </summary>
    public int CompareTo(StringSlice other, StringComparison comparison) => AsSpan().CompareTo(other.AsSpan(), comparison);
    public int CompareTo(string other, StringComparison comparison) => AsSpan().CompareTo(other.AsSpan(), comparison);

    /// <summary>
    /// Equality compares characters only, so slices of different strings or offsets with the same
    /// text are equal. This matches GetHashCode, which hashes the same span ordinally.
    /// </summary>
    public bool Equals(StringSlice other) => AsSpan().SequenceEqual(other.AsSpan());
    public bool Equals([NotNullWhen(true)] string? other) => other is not null && AsSpan().SequenceEqual(other.AsSpan());
    public static bool operator ==(StringSlice left, StringSlice right) => left.Equals(right);
    public static bool operator !=(StringSlice left, StringSlice right) => !left.Equals(right);

    /// <summary>
    /// Both boxed slices and boxed strings are accepted, and their text is compared by Equals.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (obj is StringSlice slice) return Equals(slice);
        if (obj is string str) return Equals(str);
        return false;
    }

    public override int GetHashCode()
    {
        return string.GetHashCode(AsSpan(), StringComparison.Ordinal);
    }

    public static bool operator <(StringSlice left, StringSlice right) => left.CompareTo(right) < 0;
    public static bool operator <=(StringSlice left, StringSlice right) => left.CompareTo(right) <= 0;
    public static bool operator >(StringSlice left, StringSlice right) => left.CompareTo(right) > 0;
    public static bool operator >=(StringSlice left, StringSlice right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// The returned index is relative to Start, not to Value.
    /// </summary>
    public int IndexOf(string value, StringComparison comparison = StringComparison.Ordinal) => AsSpan().IndexOf(value.AsSpan(), comparison);
    public int IndexOf(char value, IEqualityComparer<char>? comparer = null) => AsSpan().IndexOf(value);
}
