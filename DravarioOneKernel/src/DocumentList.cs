#nullable enable
using System.Collections;
using Dravario.Forky;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the open documents, whoever opened them (the shell or a remote host), each in
/// a scope of its own; the types there are to make or open one of, and the recent files.
/// </summary>
/// <remarks>
/// The <c>remote</c> argument of <see cref="Add"/> and <see cref="Open"/> is a remote host
/// asking: what a host opens or saves is not the user's, and stays out of <see cref="Recent"/>.
/// </remarks>
public sealed class DocumentList : IEnumerable<Document>
{
    readonly AppKernel _kernel;
    readonly IServiceScopeFactory _scopes;
    readonly Lock _gate = new();
    Document[] _open = [];
    int _untitled;

    public DocumentList(AppKernel kernel, IEnumerable<DocumentType> types, RecentFiles recent, Edition edition,
        IServiceScopeFactory scopes)
    {
        _kernel = kernel;
        _scopes = scopes;
        Types = [.. types];
        Recent = recent;
        Edition = edition;
    }

    /// <summary>How two paths name the same file here: ignoring case on Windows and macOS.</summary>
    public static IEqualityComparer<string> PathComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The types documents are made and opened as.</summary>
    public IReadOnlyList<DocumentType> Types { get; }

    public RecentFiles Recent { get; }

    public Edition Edition { get; }

    /// <summary>The open documents, committed on the kernel loop at each change.</summary>
    public Var<IReadOnlyList<Document>> ListVar { get; } = new([]);

    /// <summary>A blank document of <paramref name="type"/>, listed and running.</summary>
    public Document Add(DocumentType type, bool remote = false) => List(Make(type, null, null, remote));

    /// <summary>
    /// The document of the file: the open one when it is open; else read when it is a type's own
    /// file, or a new document that imports it when a type opens it.
    /// </summary>
    /// <exception cref="NotSupportedException">No type opens the file's extension.</exception>
    /// <exception cref="InvalidDataException">The file is not of its type.</exception>
    /// <exception cref="IOException">The file is not there or not readable.</exception>
    public Document Open(string path, bool remote = false)
    {
        var full = Path.GetFullPath(path);
        var extension = Path.GetExtension(full);
        bool Is(string e) => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase);
        var document = Find(full)
            ?? (Types.FirstOrDefault(t => Is(t.Extension)) is { } own ? List(Make(own, full, null, remote))
            : Types.FirstOrDefault(t => t.Opens.Any(Is)) is { } opener ? List(Make(opener, null, full, remote))
            : throw new NotSupportedException($"no document type opens {(extension.Length > 0 ? extension : "files without an extension")}"));
        // The Demo keeps nothing, its recent files included.
        if (!remote && !Edition.IsDemo)
            Recent.Add(full);
        return document;
    }

    public IEnumerator<Document> GetEnumerator() => ((IEnumerable<Document>)Volatile.Read(ref _open)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>An untitled document's title: "Untitled", then numbered.</summary>
    internal string Untitled() => Interlocked.Increment(ref _untitled) is var n && n > 1 ? $"Untitled {n}" : "Untitled";

    /// <summary>Takes a closed document off the list.</summary>
    internal void Remove(Document document)
    {
        using (_gate.EnterScope())
        {
            if (!_open.Contains(document))
                return;
            _open = [.. _open.Where(d => d != document)];
            Publish();
        }
    }

    Document? Find(string full) => this.FirstOrDefault(d => d.FullName is { } f && PathComparer.Equals(f, full));

    /// <summary>
    /// Makes the document in a scope of its own, fills the scope's slot, starts its loop on the
    /// type's graph, and imports <paramref name="import"/> into it; nothing is left of a failure.
    /// </summary>
    Document Make(DocumentType type, string? path, string? import, bool remote)
    {
        var scope = _scopes.CreateScope();
        Document document;
        try
        {
            document = type.Make(this, scope, path, remote);
            scope.ServiceProvider.GetRequiredService<ScopeSlot>().Document = document;
            document.Start(type.GraphOf(document));
        }
        catch
        {
            scope.Dispose();
            throw;
        }
        if (import is not null)
            try
            {
                type.ImportInto(document, import);
            }
            catch
            {
                document.Close();
                throw;
            }
        return document;
    }

    /// <summary>Lists the document; one opened meanwhile from the same file wins, and this one closes.</summary>
    Document List(Document document)
    {
        using (_gate.EnterScope())
        {
            if (document.FullName is { } full && Find(full) is { } open)
            {
                document.Close();
                return open;
            }
            _open = [.. _open, document];
            Publish();
        }
        return document;
    }

    /// <summary>Called under the gate, so the commits follow the changes in order.</summary>
    void Publish()
    {
        var open = _open;
        _kernel.Loop.Commit(tx => tx.Set(ListVar, open));
    }
}
