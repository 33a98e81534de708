namespace Dravario.Gauss;

/// <summary>
/// Why a solve stopped.
/// </summary>
public enum Termination
{
    /// <summary>Converged.</summary>
    Converged,

    /// <summary>
    /// Stopped at the iteration budget without converging.
    /// </summary>
    NoConvergence,

    /// <summary>
    /// Numerical or evaluation failure.
    /// </summary>
    Failure,

    /// <summary>
    /// Stopped by the caller.
    /// </summary>
    Stopped,

    /// <summary>The solve was skipped.</summary>
    Skipped,

    /// <summary>Too few counts to determine the parameters.</summary>
    TooFewCounts,
}
