namespace Dravario.One.Flim;

/// A line through the phasors: its two lifetimes with their errors, its chi-square, its point count, and its verdict.
public sealed record PhasorLine(double Tau1, double Tau1Error, double Tau2, double Tau2Error, double ChiSquare, int Points,
    string Verdict);
