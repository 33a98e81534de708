namespace Dravario.Forky;

/// <summary>Result of running a bot's body once.</summary>
public enum RunResult
{
    /// <summary>The body did not run.</summary>
    Skipped,

    /// <summary>The body executed.</summary>
    Ran
}

/// <summary>Final state of a bot after a tick.</summary>
public enum BotStatus
{
    /// <summary>
    /// Explicit values keep the numbering fixed, so new members can be added without shifting
    /// existing ones.
    /// </summary>
    NotRun = 0,
    Ran = 1,
    Skipped = 2,
    Failed = 3,
    Poisoned = 4,
}

/// <summary>
/// An input port: where a value flows <i>into</i> a bot from.
/// </summary>
public interface IInputPort
{
    /// <summary>Port name.</summary>
    string Name { get; }

    /// <summary>Whether a source is attached.</summary>
    bool IsBound { get; }

    /// <summary>Version of the bound source.</summary>
    ulong Version { get; }

    /// <summary>
    /// The bound source; <see langword="null"/> when unbound.
    /// </summary>
    object? Source { get; }
}

/// <summary>
/// An output port: where a bot's results flow <i>out of</i>.
/// </summary>
public interface IOutputPort
{
    /// <summary>Port name.</summary>
    string Name { get; }

    /// <summary>Version of the value behind this port.</summary>
    ulong Version { get; }

    /// <summary>The bot that defines this port.</summary>
    Bot Owner { get; }
}

/// <summary>An output whose writes are staged and later committed or discarded as one.</summary>
internal interface IStagedOutput
{
    /// <summary>
    /// Implementations apply or drop the staged writes together, so partial output is never
    /// published.
    /// </summary>
    void CommitStaged();
    void DiscardStaged();
}
