using System.Collections.Frozen;

namespace Dravario.Runtime.Colors.Cet
{
    /// <summary>
    /// The CET maps the program names, rebuilt from the public CET definitions (Kovesi, "Good
    /// colour maps: how to design them"): Lab control points, spline order, equalisation weights
    /// and smoothing.
    /// </summary>
    internal static class OriginalCMapsGenerated
    {
        public static FrozenDictionary<string, CMapOptions> Catalogue { get; } = new Dictionary<string, CMapOptions>
        {
            ["L1"] = new()
            {
                Name = "L1",
                Description = "linear_grey_0-100_c0",
                SplineOrder = 2,
                ColorPoints = [new(0, 0, 0), new(100, 0, 0)],
            },
            ["R2"] = new()
            {
                Name = "R2",
                Description = "rainbow_bgyr_35-85_c72",
                SplineOrder = 2,
                Smooth = 5,
                ColorPoints = [new(35, 63, -98), new(45, -14, -30), new(60, -55, 60), new(85, 0, 80), new(55, 60, 62)],
            },
        }.ToFrozenDictionary();
    }
}
