using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>Histograms the phasor cloud on a fixed analysis window (−0.25 ≤ G ≤ 1.25,
/// −0.5 ≤ S ≤ 1.0; 0.001953125 pitch → 768 × 768 cells).</summary>
public sealed class PhasorDensityBot : Bot
    {
    /// <summary>The left edge of the analysis window.</summary>
    public const double GMin = -0.25;
    /// <summary>The right edge of the analysis window.</summary>
    public const double GMax = 1.25;
    /// <summary>The bottom edge of the analysis window.</summary>
    public const double SMin = -0.5;
    /// <summary>The top edge of the analysis window.</summary>
    public const double SMax = 1.0;
    /// <summary>The histogram pitch; each cell is a 1/512 × 1/512 square.</summary>
    public const double Pitch = 0.001953125;
    /// <summary>The number of columns over the G range.</summary>
    public const int Width = 768;
    /// <summary>The number of rows over the S range.</summary>
    public const int Height = 768;

    /// <summary>The input phasor map.</summary>
    public readonly Input<PhasorMap> Map;
    /// <summary>The output two-dimensional histogram.</summary>
    public readonly Output<PhasorDensity> Density;

    /// <summary>Initializes a new instance of the <see cref="PhasorDensityBot" /> class.</summary>
    public PhasorDensityBot()
        {
        Map = AddInput<PhasorMap>("map");
        Density = AddOutput<PhasorDensity>("density");
        }

    /// <inheritdoc />
    protected override Task RunBot(CancellationToken cancellationToken)
        {
        // With no map, the output is set to null rather than to an empty histogram.
        Density.Set(Map.Value is { } map ? For(map) : null);

        return Task.CompletedTask;
        }

    /// <summary>Histograms <see cref="PhasorMap.Cloud" />: cells are floor-assigned, cloud points
    /// outside the window are dropped, and the G range (1.5) by S range (1.5) at a 1/512 pitch is
    /// exactly 768 × 768.</summary>
    public static PhasorDensity For(PhasorMap map)
        {
        // Every cell starts at zero, so an empty cloud yields an all-zero 768 × 768 grid.
        var counts = new float[Width * Height];

        foreach (var point in map.Cloud)
            {
            // Example: G = 0.5 gives (0.5 + 0.25) / 0.001953125 = 384, so column 384.
            var x = (int)Math.Floor((point.G - GMin) / Pitch);
            var y = (int)Math.Floor((point.S - SMin) / Pitch);

            // The floor keeps a point on the low edge in cell 0 and a point exactly on the high
            // edge at index 768, where the bounds test drops it. Points below the window give
            // negative indices, which are dropped too.
            if (x >= 0 && x < Width && y >= 0 && y < Height)
                counts[(y * Width) + x] += 1.0f;
            }

        return new PhasorDensity(Width, Height, counts);
        }
    }
