/*
 * Record pairing a layer name and visibility flag with its toggle command.
 */
using System.Windows.Input;

namespace Dravario.One.Flim.UI;

public sealed record AmplitudeLayer(string Name, bool IsShown, ICommand Toggle);
