using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// The FLIM document module: the document type, the recording file, the graph, the command
/// handlers, the fits, the undo/redo history and the enhancement.
/// </summary>
public sealed class FlimModule : IFeatureModule
{
    public string Name => "FLIM";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<FlimType>();
        // Resolves to the same FlimType singleton, so asking for DocumentType yields that instance
        // and does not build a second one.
        services.AddSingleton<DocumentType>(sp => sp.GetRequiredService<FlimType>());
        services.AddScoped<RecordingFile>();
        services.AddScoped<FlimGraph>();
        services.AddScoped<FlimCommands>();
        services.AddScoped<FlimFits>();
        // Scoped, so each document scope gets its own history bound to its own document.
        services.AddScoped<FlimHistory>();
        // A singleton, so the ONNX enhancer is shared across all documents.
        services.AddSingleton<IEnhancer, OnnxEnhancer>();
        services.AddScoped<FlimEnhance>();
        // The Demo keeps nothing, so it has no export: Export and ExportAll are refused there.
        services.AddScoped<IFlimExport>(sp => sp.GetRequiredService<Edition>().IsDemo
            ? null! : ActivatorUtilities.CreateInstance<FlimExport>(sp));
    }
}
