using System.Text.Json.Serialization;

namespace Dravario.One.Flim;

/// <summary>
/// A named region of the image whose decay is fit with each model kind, the results being
/// persisted with the analysis.
/// </summary>
/// <param name="Name">The region's display name.</param>
/// <param name="Outline">The region's outline.</param>
public sealed record FlimRegion(string Name, RegionOutline Outline)
{
    /// <summary>
    /// An empty region list.
    /// </summary>
    public static ValueList<FlimRegion> None { get; } = new ValueList<FlimRegion>(Array.Empty<FlimRegion>());

    /// <summary>
    /// The fit result of the tail model; null until fit.
    /// </summary>
    [JsonPropertyName("result")]
    public FlimResult? TailResult { get; init; }

    /// <summary>
    /// The fit result of the Gaussian-IRF model; null until fit.
    /// </summary>
    [JsonPropertyName("irfResult")]
    public FlimResult? GaussIrfResult { get; init; }

    /// <summary>
    /// The fit result of the measured-IRF model; null until fit.
    /// </summary>
    public FlimResult? MeasuredIrfResult { get; init; }

    /// <summary>
    /// The region's own model, if any; not written when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlimModel? Model { get; init; }

    /// <summary>
    /// The result of a model kind, null where the region was never fit with it.
    /// </summary>
    public FlimResult? ResultOf(ModelKind kind) => kind switch
    {
        ModelKind.Tail => TailResult,
        ModelKind.GaussIrf => GaussIrfResult,
        _ => MeasuredIrfResult
    };

    /// <summary>
    /// This region with its result of the result's model kind replaced.
    /// </summary>
    public FlimRegion With(FlimResult result) => result.Model.Kind switch
    {
        ModelKind.Tail => this with { TailResult = result },
        ModelKind.GaussIrf => this with { GaussIrfResult = result },
        _ => this with { MeasuredIrfResult = result }
    };
}
