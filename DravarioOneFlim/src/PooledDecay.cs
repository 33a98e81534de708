namespace Dravario.One.Flim;

/// <summary>
/// A pixel pool's photons binned by sync cycle to the instrument resolution— the
/// signal a convolution fit takes, in photons.
/// </summary>
public sealed record PooledDecay(int[] Photons, double ChannelPicoseconds);

/// <summary>
/// A time window of the decay and the photon range it covers, for the lifetime
/// preview.
/// </summary>
public sealed record PreviewWindow(TimeWindow Window, int From, int To);
