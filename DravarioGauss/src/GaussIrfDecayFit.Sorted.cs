namespace Dravario.Gauss;

public sealed partial class GaussIrfDecayFit
{
  /// <summary>
  /// The result with the IRF's rows and columns dropped from <paramref name="covariance"/> (they follow the
  /// amplitudes, <paramref name="d"/> of them) and the components sorted by lifetime, shortest first.
  /// </summary>
  private static GaussIrfDecayFitResult Sorted(FitOutcome outcome, GaussIrf irf, double[] parameters, double[] errors,
    double[] covariance, int d, double deviance)
  {
    int n = parameters.Length, k = (n - 2) / 2, wide = n + d;
    Span<int> rank = stackalloc int[k];
    DecayComponents.Order(parameters.AsSpan(2 + k, k), rank);
    // Each slot of the result names its slot in the input: (β, A, δ, τ), the covariance's past the IRF block.
    Span<int> from = stackalloc int[n];
    from[0] = 0;
    from[1 + k] = 1 + k;
    for (int j = 0; j < k; j++)
    {
      from[1 + j] = 1 + rank[j];
      from[2 + k + j] = 2 + k + rank[j];
    }
    var p = new double[n];
    var e = new double[n];
    var c = new double[n * n];
    for (int i = 0; i < n; i++)
    {
      p[i] = parameters[from[i]];
      e[i] = errors[from[i]];
      int ci = from[i] < 1 + k ? from[i] : from[i] + d;
      for (int j = 0; j < n; j++)
      {
        int cj = from[j] < 1 + k ? from[j] : from[j] + d;
        c[i * n + j] = covariance[ci * wide + cj];
      }
    }
    return new GaussIrfDecayFitResult(outcome, irf, p, e, c, deviance);
  }
}
