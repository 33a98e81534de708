/*
 * Holds a read-only list whose equality and hash follow its items in order, so results carrying
 * such lists compare by content. The constructor copies the items into a private array that
 * nothing else changes, so equality and hash stay fixed. ValueList.Create lets collection
 * expressions build one, and ValueListConverter reads and writes it as a plain JSON array through
 * a per-element-type converter.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravario.One.Flim;

/// <summary>A read-only list with value identity: two lists compare equal when their items do,
/// in order, and hash alike.</summary>
[JsonConverter(typeof(ValueListConverter))]
[CollectionBuilder(typeof(ValueList), nameof(ValueList.Create))]
public sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    private readonly T[] _items;

    public ValueList(IEnumerable<T> items) => _items = items.ToArray();
    public int Count => _items.Length;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ValueList<T>? other) => other is not null && _items.SequenceEqual(other._items);
    /// <summary>
    /// Any object that is not a ValueList&lt;T&gt; of the same T, or is null, compares unequal.
    /// </summary>
    public override bool Equals(object? other) => Equals(other as ValueList<T>);
    /// <summary>
    /// Items are folded in order, so [1, 2] and [2, 1] usually hash differently, matching the
    /// order-sensitive SequenceEqual.
    /// </summary>
    public override int GetHashCode() { var h = new HashCode(); foreach (var i in _items) h.Add(i); return h.ToHashCode(); }
    public override string ToString() => "[" + string.Join(", ", _items) + "]";
}

/// <summary>Builds a <see cref="ValueList{T}"/> from a collection expression.</summary>
public static class ValueList
{
    public static ValueList<T> Create<T>(ReadOnlySpan<T> items) => new(items.ToArray());
}

internal sealed class ValueListConverter : JsonConverterFactory
{
    public override bool CanConvert(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueList<>);

    /// <summary>
    /// Closes Of&lt;T&gt; over the list's element type, for example Of&lt;FitComponent&gt; for
    /// ValueList&lt;FitComponent&gt;.
    /// </summary>
    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Of<>).MakeGenericType(type.GetGenericArguments()))!;

    private sealed class Of<T> : JsonConverter<ValueList<T>>
    {
        /// <summary>
        /// A JSON null deserializes to an empty list, not a null list.
        /// </summary>
        public override ValueList<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            new(JsonSerializer.Deserialize<T[]>(ref reader, options) ?? Array.Empty<T>());
        public override void Write(Utf8JsonWriter writer, ValueList<T> list, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, list.ToArray(), options);
    }
}
