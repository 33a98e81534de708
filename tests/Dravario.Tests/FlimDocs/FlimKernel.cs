using Dravario.One.Flim;
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.Tests.FlimDocs;

/// A kernel of the test's own with the FLIM module, its files under a temporary folder.
sealed class FlimKernel : IDisposable
{
    public TempFolder Temp { get; } = new();

    readonly ServiceProvider _services;

    public DocumentList Documents => _services.GetRequiredService<DocumentList>();

    public IServiceProvider Services => _services;

    /// <param name="view">A module composed beside the FLIM one, such as the FLIM tab's.</param>
    public FlimKernel(bool everything = true, bool demo = false, IFeatureModule view = null)
    {
        var services = new ServiceCollection();
        services.AddKernel(Temp.File("app"), Temp.File("profiles"), everything: everything, demo: demo);
        new FlimModule().ConfigureServices(services);
        view?.ConfigureServices(services);
        _services = services.BuildServiceProvider();
    }

    /// The sample recording (Flim.Sample) written under the temporary folder.
    public string Recording() => new Flim.Sample().Write(Temp.File("cells.photons"));

    /// The recording opened as a new analysis, settled, with its graph and commands.
    public async Task<(Document<FlimAnalysis> Document, FlimGraph Graph, FlimCommands Commands)> Open(string path)
    {
        var document = (Document<FlimAnalysis>)Documents.Open(path);
        await document.WhenSettled(CancellationToken.None);
        return (document, document.Services.GetRequiredService<FlimGraph>(),
            document.Services.GetRequiredService<FlimCommands>());
    }

    public void Dispose()
    {
        foreach (var document in Documents.ToList())
            document.Close();
        _services.Dispose();
        Temp.Dispose();
    }
}
