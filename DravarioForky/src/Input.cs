using System;

namespace Dravario.Forky;

/// <summary>
/// A typed input port on a bot. Does not track upstream bots — the composition
/// root captures edges at bind time via <see cref="Source"/>.
/// </summary>
public sealed class Input<T> : IInputPort
{
    private readonly Bot _owner;
    private IReadOnlyVar<T>? _source;

    internal Input(Bot owner, string name)
    {
        _owner = owner;
        Name = name;
    }

    public string Name { get; }
    public IReadOnlyVar<T>? Source => _source;
    public bool IsBound => _source is not null;

    public void Bind(IReadOnlyVar<T> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Binding is one-shot; a second bind throws even with the same source, so edges cannot
        // change after the graph is built.
        if (_source is not null)
            throw new InvalidOperationException($"{_owner.Name}.{Name} is already bound");
        _source = source;
    }

    /// <summary>
    /// Reads the upstream's published snapshot, never its staged value.
    /// </summary>
    public T Value => Bound.Value;
    public ulong Version => Bound.Version;

    private IReadOnlyVar<T> Bound =>
        _source ?? throw new UnboundInputException($"{_owner.Name}.{Name} is not bound");
    object? IInputPort.Source => _source;
}
