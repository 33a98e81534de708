using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// The response floor of a measured IRF: the model's own, else the scene's measured IRF's;
/// NaN when either is missing.
/// </summary>
public sealed class ResponseFloorBot : Bot
{
    /// <summary>
    /// The fitting model; a measured IRF may carry its own floor.
    /// </summary>
    public readonly Input<FlimModel?> Model;

    /// <summary>
    /// The scene's measured IRF; its floor is used otherwise.
    /// </summary>
    public readonly Input<ResponseDecay?> Response;

    /// <summary>The floor, or NaN when unknown.</summary>
    public readonly Output<double> Floor;

    public ResponseFloorBot()
    {
        Model    = AddInput <FlimModel?   >("model");
        Response = AddInput<ResponseDecay?>("response");
        Floor    = AddOutput<double>  ("floor");
    }

    /// <inheritdoc />
    protected override Task RunBot(CancellationToken cancellationToken)
    {
        // Both inputs must be present even when the model carries its own floor; the model's floor
        // then takes precedence over the measured IRF's.
        Floor.Set(Model.Value is { } model && Response.Value is { } response
            ? model.ResponseFloor ?? response.Floor
            : double.NaN);

        return Task.CompletedTask;
    }
}
