using System.Buffers;
namespace Dravario.D7;

/// A read buffer: a data set's name and where it lands in memory.
public abstract class D7Column
{
    /// <summary>
    /// Read compares this with the data set's type and rejects a mismatch.
    /// </summary>
    internal abstract Type ElementType { get; }
    internal abstract long Length { get; }
    /// <summary>
    /// The pointer stays valid only until the returned handle is disposed.
    /// </summary>
    internal abstract MemoryHandle Pin();

    private protected D7Column(string dataset) => Dataset = dataset;
    public string Dataset { get; }

    /// An array of <typeparamref name="T"/> that a data set is read into.
    public static D7Column Of<T>(string dataset, T[] buffer) where T : unmanaged
        => new Column<T>(dataset, buffer);

    /// A region of a buffer that a data set is read into.
    public static D7Column Of<T>(string dataset, Memory<T> buffer) where T : unmanaged
        => new Column<T>(dataset, buffer);

    private sealed class Column<T>(string dataset, Memory<T> buffer) : D7Column(dataset)
        where T : unmanaged
    {
        /// <summary>
        /// A T[] converts implicitly to Memory&lt;T&gt;, so both factories end up here.
        /// </summary>
        private Memory<T> _buffer = buffer;

        internal override Type ElementType => typeof(T);
        internal override long Length => _buffer.Length;
        /// <summary>
        /// The handle must be disposed to release the pin, and Read does this in a finally block.
        /// </summary>
        internal override MemoryHandle Pin() => _buffer.Pin();
    }
}
