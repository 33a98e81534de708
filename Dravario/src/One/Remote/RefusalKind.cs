namespace Dravario.One.Remote;


/// <summary>The kind of a refused call.</summary>
public enum RefusalKind
{
    /// <summary>
    /// The call's input was not acceptable.
    /// </summary>
    Invalid,


    /// <summary>
    /// The call does not fit the current state.
    /// </summary>
    State,


    /// <summary>
    /// Something the call names was not found.
    /// </summary>
    Missing,


    /// <summary>
    /// An unexpected failure inside the host.
    /// </summary>
    Internal,
}
