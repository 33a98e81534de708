namespace Dravario.Runtime.Collections;

/// <summary>
/// A thread-safe cache within a byte budget: each value weighs what <c>weigh</c> says, and the
/// least recently used entries go once the total passes the budget. An entry heavier than the
/// whole budget is not kept.
/// </summary>
public sealed class Memo<K, V>
{
    private readonly object _lock = new();
    private readonly Func<V, long> _weigh;
    private readonly Dictionary<K, LinkedListNode<(K Key, V Value, long Bytes)>> _entries = [];
    /// <summary>Most recently used first.</summary>
    private readonly LinkedList<(K Key, V Value, long Bytes)> _order = new();
    private long _budget;
    private long _bytes;

    public Memo(long budget, Func<V, long> weigh)
    {
        ArgumentNullException.ThrowIfNull(weigh);
        _budget = budget;
        _weigh = weigh;
    }

    /// <summary>The bytes the entries may weigh together; lowering it evicts at once.</summary>
    public long Budget
    {
        get { lock (_lock) return _budget; }
        set { lock (_lock) { _budget = value; Trim(); } }
    }

    /// <summary>The value held for the key, or the default when none is.</summary>
    public V Get(K key)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var node)) return default;
            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Value;
        }
    }

    /// <summary>Holds the value for the key, replacing any held before.</summary>
    public void Put(K key, V value)
    {
        long bytes = _weigh(value);
        lock (_lock)
        {
            if (_entries.Remove(key, out var old)) Remove(old);
            // Too heavy to keep: the others stay rather than all going for it.
            if (bytes > _budget) return;
            _entries[key] = _order.AddFirst((key, value, bytes));
            _bytes += bytes;
            Trim();
        }
    }

    /// <summary>Removes the entries whose key matches.</summary>
    /// <returns>How many were removed.</returns>
    public int Drop(Func<K, bool> match)
    {
        lock (_lock)
        {
            var dropped = _entries.Where(entry => match(entry.Key)).ToList();
            foreach (var (key, node) in dropped)
            {
                _entries.Remove(key);
                Remove(node);
            }
            return dropped.Count;
        }
    }

    private void Remove(LinkedListNode<(K Key, V Value, long Bytes)> node)
    {
        _order.Remove(node);
        _bytes -= node.Value.Bytes;
    }

    private void Trim()
    {
        while (_bytes > _budget && _order.Last is { } oldest)
        {
            _entries.Remove(oldest.Value.Key);
            Remove(oldest);
        }
    }
}
