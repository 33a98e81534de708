using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Gauss;
using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;

/// <summary>
/// Turns a phasor map into the given orientation.
///
/// Every per-pixel image, the photon counts and the labels are permuted the same way, so they stay
/// in step. The cloud and its pixel indices are left as they are.
/// </summary>
public sealed class OrientPhasorBot : Bot
{
    public readonly Input<PhasorMap> Map;
    public readonly Input<Orientation> Orientation;
    public readonly Output<PhasorMap> Turned;

    public OrientPhasorBot()
    {
        Map          = AddInput<PhasorMap>("map");
        this.Orientation = AddInput<Orientation>("orientation");
        Turned       = AddOutput<PhasorMap>("turned");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        PhasorMap? map = Map.Value;
        Orientation way = this.Orientation.Value;
        Turned.Set(map is not null ? Turn(map, way, cancellationToken) : null);

        return Task.CompletedTask;
    }

    public static PhasorMap Turn(PhasorMap map, Orientation way, CancellationToken ct = default)
    {
        (int width, int height) = way.Transposed ? (map.Height, map.Width) : (map.Width, map.Height);
        // Every image is turned from the map's original width and height; passing the already
        // swapped width and height would scramble a transposed map.
        float[] TurnImage(float[] coordinate) => OrientBot.Turn(coordinate, map.Width, map.Height, way, ct).Values;

        // The cloud keeps its original pixel indices, which now refer to the unturned layout.
        return map with
        {
            Width    = width,
            Height   = height,
            G        = TurnImage(map.G),
            S        = TurnImage(map.S),
            TauPhi   = TurnImage(map.TauPhi),
            TauPhiError = TurnImage(map.TauPhiError),
            TauM     = TurnImage(map.TauM),
            TauMError = TurnImage(map.TauMError),
            Photons  = OrientBot.Turn(map.Photons, map.Width, map.Height, way, ct).Values,
            Fractions = map.Fractions?.Select(TurnImage).ToArray(),
            Labels   = OrientBot.Turn(map.Labels, map.Width, map.Height, way, ct).Values
        };
    }
}
