using System.Linq;
using Dravario.Forky;
using Dravario.One.Kernel;


namespace Dravario.One.Remote;


/// <summary>The latest completed tick's failed bots: names with the words
/// their errors render as. Empty before the first tick.</summary>
/// <remarks>
/// <para>A scoped service whose constructor takes the <see cref=
/// "Document"/> and subscribes its tick. The array is replaced whole, so a
/// reader on another thread takes the old array or the new, never anything
/// mixed.</para>
/// </remarks>
public sealed class TickFailures : IDisposable
{
    private readonly Document _document;
    /// <summary>
    /// Volatile so a reader on another thread sees a new array once it is assigned.
    /// </summary>
    private volatile string[] _failed = [];


    /// <summary>Subscribes the document's tick. Construct within the
    /// document's service scope.</summary>
    public TickFailures(Document document)
    {
        _document = document;
        document.Loop.TickCompleted += Ticked;
    }


    /// <summary>The last tick's failures, each as its bot named and its
    /// error worded. Empty before the first tick.</summary>
    public IReadOnlyList<string> Failed => _failed;


    private void Ticked(ExecutionReport report)
    {
        // Built in full before the assignment, so readers never see a partial list; a tick without
        // failures leaves it empty.
        _failed = [.. report.Failures.Select(f => f.Bot.Name + ": " + f.Exception.Message)];
    }


    /// <summary>Unsubscribes. Throws nothing.</summary>
    public void Dispose() => _document.Loop.TickCompleted -= Ticked;
}
