/*
 * Untyped view of Input<T>, so Bot and GraphBuilder can check binding and versions.
 */
namespace Dravario.Forky;

public interface IInputPort
{
    string Name { get; }
    object? Source { get; }
    bool IsBound { get; }
    ulong Version { get; }
}
