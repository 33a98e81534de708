using Microsoft.Extensions.DependencyInjection;
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// The FLIM document: an analysis kept as a .flim file, made new from a .photons recording. Each
/// document runs its own <see cref="FlimGraph"/>, with its history and enhancement hooked in.
/// </summary>
public sealed class FlimType : DocumentType<FlimAnalysis>
{
    public override string Name => "FLIM";

    public override string Extension => ".flim";

    public override IReadOnlyList<string> Opens { get; } = [".photons"];

    /// <summary>The most photons a recording's first frame holds (<see cref="FlimFrame.First"/>).</summary>
    public long Budget { get; } = FlimFrame.Budget;

    public override FlimAnalysis New() => new(null);

    public override FlimAnalysis Read(string path) => FlimFile.Read(path);

    public override void Write(string path, FlimAnalysis content) => FlimFile.Write(path, content);

    public override ExecutableGraph Graph(Document<FlimAnalysis> document)
    {
        var services = document.Services;
        // Their constructors hook the loop's ticks and the graph's enhance bots: unresolved, undo
        // never records and enhancement never starts.
        services.GetRequiredService<FlimHistory>();
        services.GetRequiredService<FlimEnhance>();
        return services.GetRequiredService<FlimGraph>().Graph;
    }

    public override void Import(Document<FlimAnalysis> document, string path) =>
        document.Services.GetRequiredService<FlimCommands>().Locate(path);
}
