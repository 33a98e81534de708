#nullable enable
using Dravario.Forky;

namespace Dravario.One.Kernel;

/// <summary>What this is: a kind of instrument the application talks to; a view is chosen by it.</summary>
public abstract class DeviceType
{
    /// <summary>The kind, as the user reads it.</summary>
    public abstract string Name { get; }
}

/// <summary>What this is: one connected instrument, with a tab of its own while it is open.</summary>
public abstract class Device
{
    public abstract DeviceType Type { get; }

    /// <summary>The tab's header.</summary>
    public abstract string Title { get; }

    public abstract bool IsClosed { get; }

    /// <summary>Lets the instrument go; closing a closed one does nothing.</summary>
    public abstract void Close();
}

/// <summary>What this is: the devices open now, as the shell shows them; nothing opens one yet.</summary>
public sealed class DeviceList
{
    /// <summary>The open devices, committed on the kernel loop.</summary>
    public Var<IReadOnlyList<Device>> ListVar { get; } = new([]);
}
