using Dravario.One.Flim;
using Dravario.One.Flim.Remote;
using Dravario.One.Flim.UI;
using Dravario.One.Kernel;
using Dravario.One.Remote;
using Dravario.One.UI;

namespace Dravario.One;

/// <summary>What this is: the Full edition's start: the modules it composes, its icon, and the shell window.</summary>
static class Program
{
    /// <summary>The features this build composes, in order.</summary>
    static IReadOnlyList<IFeatureModule> Modules => [new FlimModule(), new FlimUIModule(), new RemoteModule(), new FlimRemoteModule()];

    [STAThread]
    static int Main(string[] args)
    {
        var flavor = new Flavor(Modules, typeof(Program).Assembly, new Uri("avares://DravarioOne/Assets/icon.png"));
        // The window opens the launch's files with no folder of its own, so they are made whole here.
        string[] files = [.. args.Select(Path.GetFullPath)];
        return flavor.Run(args, () => flavor.Window(files));
    }
}
