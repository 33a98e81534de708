namespace Dravario.One.Flim;

/// <summary>
/// A lifetime spectrum fitted to a decay: the weight of each lifetime of the grid with its
/// error, the fit's figures and verdict, and the peaks it shows, in nanoseconds.
/// </summary>
public sealed record FlimSpectrum(
    ValueList<double> Lifetimes, ValueList<double> Weights, ValueList<double> Errors,
    double Alpha, double GoodMeasurements, double Entropy, double LogEvidence,
    double Background, double BackgroundError, double DeviancePerDegree, string Verdict,
    ValueList<SpectrumPeak> Peaks)
{
    /// <summary>At most <paramref name="n"/> peaks, those with the most photons first.</summary>
    public IEnumerable<SpectrumPeak> Largest(int n) => Peaks.OrderByDescending(p => p.Photons).Take(n);
}

/// <summary>A peak of a lifetime spectrum: its span, its lifetime, photons and share, with errors.</summary>
public sealed record SpectrumPeak(
    double From, double To, double Lifetime, double LifetimeError, double Photons, double PhotonsError,
    double Fraction, double FractionError, double Breadth);

/// <summary>
/// What finding the lifetimes chose: the IRF and fit of the lifetimes kept, their guesses, the
/// deviance per degree of every count tried, and why the search stopped, if it did early.
/// </summary>
public sealed record LifetimeChoice(
    FlimIrf Irf, FlimResult Result, ValueList<LifetimeGuess> Lifetimes, ValueList<double> Deviances,
    string? Stopped);
