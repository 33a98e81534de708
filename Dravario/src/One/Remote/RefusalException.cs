namespace Dravario.One.Remote;

/// <summary>
/// A call this app answers by refusing it, with the reason it cannot be done.
/// It carries the kind of its refusal.
/// </summary>
public sealed class RefusalException(RefusalKind kind, string message) : Exception(message)
{
    /// <summary>The kind of this refusal.</summary>
    public RefusalKind Kind { get; } = kind;

    /// <summary>The refusal in its words on the wire: its kind and its reason, which a host makes back into this refusal.</summary>
    public string Words => Refusal.Word(Kind) + ": " + Message;
}
