using Dravario.Gauss;

namespace Dravario.One.Flim;

/// A root's phasor with its phase and modulation lifetimes, their errors, and its photon count.
public sealed record RootPhasor(string Name, Phasor Value, double TauPhi, double TauPhiError, double TauM, double TauMError,
    double Photons);
