namespace Dravario.One.Remote;


/// <summary>Where the remote announces, the name it announces as, and the
/// wheel its agent is written from, if any.</summary>
public sealed record RemoteOptions(string Folder = null, string Name = "one", Wheel Wheel = null)
{
    /// <summary>The service name used where none is given: one.</summary>
    public const string DefaultName = "one";
}


/// <summary>Where the remote's fetch agent comes from.</summary>
/// <param name="Open">Opens the agent's assembly.</param>
/// <param name="Folder">The client's folder.</param>
public sealed record Wheel(Func<Stream> Open, string Folder);
