using System.Collections.Immutable;
using Dravario.Forky;
using Dravario.Runtime.Colors;
using Dravario.Gauss;

namespace Dravario.One.Flim;

/// <summary>Phasor-space analysis of one FLIM data set: the per-pixel phasor coordinates, phase and
/// modulation lifetimes with their errors, a multi-component fraction estimate, the phasor cloud and
/// the cursor means.</summary>
/// <param name="Width">Width in pixels of the source image plane.</param>
/// <param name="Height">Height in pixels of the source image plane.</param>
/// <param name="Harmonic">The harmonic at which the phasors are evaluated.</param>
/// <param name="Omega">The angular frequency at which the phasors are evaluated.</param>
/// <param name="G">The phasor <b>g</b> coordinate, per pixel.</param>
/// <param name="S">The phasor <b>s</b> coordinate, per pixel.</param>
/// <param name="TauPhi">The phase lifetime, per pixel.</param>
/// <param name="TauPhiError">The error of <paramref name="TauPhi" />, per pixel.</param>
/// <param name="TauM">The modulation lifetime, per pixel.</param>
/// <param name="TauMError">The error of <paramref name="TauM" />, per pixel.</param>
/// <param name="Photons">The number of photons contributing to the pixel, per pixel.</param>
/// <param name="Lifetimes">The multi-component reference lifetimes.</param>
/// <param name="Fractions">The multi-component fraction estimate, per pixel.</param>
/// <param name="Cloud">The phasor cloud.</param>
/// <param name="CloudPixels">The image-plane index of each phasor-cloud entry, so a cloud selection
/// can be displayed in the image plane.</param>
/// <param name="Picked">The indices into <see cref="Cloud" /> that were picked.</param>
/// <param name="MinimumPhotons">The minimum per-pixel photon count.</param>
/// <param name="Calibration">The instrument calibration, verbatim.</param>
/// <param name="Labels">The per-pixel labels of the source image, verbatim.</param>
/// <param name="Cursors">The cursor means.</param>
public sealed record PhasorMap(int Width, int Height, int Harmonic, double Omega,
    float[] G, float[] S, float[] TauPhi, float[] TauPhiError, float[] TauM, float[] TauMError,
    int[] Photons, double[] Lifetimes, float[][] Fractions,
    Phasor[] Cloud, int[] CloudPixels, int[] Picked, int MinimumPhotons,
    string Calibration, byte[] Labels, PhasorCursorMean[] Cursors)
    {
    }

/// <summary>The mean phasor of a cursor.</summary>
/// <param name="Name">The cursor's name.</param>
/// <param name="Pixels">The number of phasor-cloud pixels within the cursor.</param>
/// <param name="G">The mean of the cursor's <em>G</em> coordinate.</param>
/// <param name="S">The mean of the cursor's <em>S</em> coordinate.</param>
/// <param name="TauPhi">The mean of the cursor's pixel phase lifetimes.</param>
/// <param name="TauM">The mean of the cursor's pixel modulation lifetimes.</param>
/// <param name="Tint">The cursor's color.</param>
public sealed record PhasorCursorMean(string Name, int Pixels, double G, double S, double TauPhi,
    double TauM, ArgbColor Tint)
    {
    }
