namespace Dravario.One.Flim;

/// <summary>
/// The photons preceding each millisecond of a recording: entry m counts the photons strictly
/// before millisecond m, so the photons of milliseconds [a, b) are the ones from
/// PhotonsBefore(a) to PhotonsBefore(b).
/// </summary>
/// <param name="Of">The recording.</param>
/// <param name="Offsets">The preceding count of every millisecond, ascending.</param>
public sealed record MsIndex(Recording Of, ulong[] Offsets)
{
    /// <summary>
    /// Gets the past-the-end ms; equal to the number of offsets in the index.
    /// </summary>
    public long End => Offsets.Length;

    /// <summary>
    /// Gets the number of photons strictly before the given millisecond.
    /// </summary>
    /// <param name="ms">Any millisecond; later milliseconds are clamped to the recording.</param>
    public long PhotonsBefore(long ms) => ms <= 0 ? 0 : ms >= Offsets.Length ? Of.PhotonCount : (long) Offsets[ms];
}
