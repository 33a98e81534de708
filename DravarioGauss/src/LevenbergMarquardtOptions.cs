using System;
namespace Dravario.Gauss;
/// <summary>
/// An immutable record; use with-expressions to derive variants, since Default is shared.
/// </summary>
public sealed record LevenbergMarquardtOptions
{
    /// <summary>Maximal number of iterations</summary>
    public int MaxIterations { get; init; } = 50;
    /// <summary>Required relative cost decrease per iteration</summary>
    public double FunctionTolerance { get; init; } = 1e-6;
    /// <summary>Required sup-scaled projected-gradient norm</summary>
    public double GradientTolerance { get; init; } = 1e-10;
    /// <summary>Required relative step norm</summary>
    public double ParameterTolerance { get; init; } = 1e-8;
    /// <summary>Initial damping relative to the diagonal curvature</summary>
    public double InitialDamping { get; init; } = 1e-4;
    /// <summary>Minimal actual-to-predicted reduction to accept a step</summary>
    public double MinRelativeDecrease { get; init; } = 1e-3;
    /// <summary>Jacobi scaling that equalizes the parameter columns</summary>
    public bool JacobiScaling { get; init; } = true;
    /// <summary>Maximal number of threads for preparing each step</summary>
    /// <remarks>`1` keeps the serial path.</remarks>
    public int Threads { get; init; } = 1;
    /// <summary>How the normal equations are solved per iteration</summary>
    /// <remarks>Normal equations are fastest; QR forms no normal matrix;
    /// SVD copes with nearly rank-deficient problems.  QR and SVD require
    /// a residual function.</remarks>
    public LeastSquaresMethod StepMethod { get; init; } = LeastSquaresMethod.NormalEquations;
    /// <summary>Robustifying per-residual loss</summary>
    /// <remarks>Only for a residual function: each residual is corrected
    /// so that the normal matrix is `J_robust⊤ J_robust`.</remarks>
    public ILoss? Loss { get; init; }
    /// <summary>Accepted increases tolerated on the recent-best cost band</summary>
    public int NonmonotonicSteps { get; init; }
    /// <summary>Shared parameterless instance, do not modify</summary>
    public static LevenbergMarquardtOptions Default { get; } = new();
    /// <summary>
    /// The negated comparisons also reject NaN tolerances, damping and decrease.
    /// </summary>
    internal void Validate()
    {
        if (MaxIterations < 1) throw new ArgumentOutOfRangeException(nameof(MaxIterations), MaxIterations, "must be at least 1");
        if (NonmonotonicSteps < 0) throw new ArgumentOutOfRangeException(nameof(NonmonotonicSteps), NonmonotonicSteps, "must not be negative");
        if (!(FunctionTolerance >= 0) || !(GradientTolerance >= 0) || !(ParameterTolerance >= 0))
            throw new ArgumentOutOfRangeException(nameof(LevenbergMarquardtOptions), "tolerances must be non-negative");
        // A zero minimum decrease would accept steps that raise the cost whenever the evaluator
        // reports a gain of zero.
        if (!(InitialDamping > 0) || !(MinRelativeDecrease > 0) || Threads < 1)
            throw new ArgumentOutOfRangeException(nameof(LevenbergMarquardtOptions), "damping, decrease and threads must be positive");
        // Casting an integer outside the enum would otherwise fall through to the normal-equations
        // solver.
        if (!Enum.IsDefined(StepMethod)) throw new ArgumentOutOfRangeException(nameof(StepMethod), StepMethod, "no such method");
    }
}
