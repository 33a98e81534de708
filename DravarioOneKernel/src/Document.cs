#nullable enable
using System.Runtime.CompilerServices;
using Dravario.Forky;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: one open document: its own engine loop and its own services (a DI scope
/// the document is resolved in), its file, and whether it changed since it was last kept.
/// Made and listed by <see cref="DocumentList"/>; gone from it once closed.
/// </summary>
public abstract class Document
{
    readonly DocumentList _documents;
    readonly IServiceScope _scope;
    /// <summary>Opened for a remote host: neither its opening nor its saves go into the recent files.</summary>
    readonly bool _remote;
    readonly CancellationTokenSource _stop = new();
    readonly Lock _gate = new();
    /// <summary>Each WhenSettled's number, and what completes once a tick has applied it.</summary>
    readonly List<(long Asked, TaskCompletionSource Settled)> _waiting = [];
    /// <summary>The newest WhenSettled number a drain has applied; read after each tick.</summary>
    readonly Var<long> _applied = new(0);
    Task _run = Task.CompletedTask;
    long _asked;
    bool _closed;
    string _title;
    string? _fullName;

    private protected Document(DocumentList documents, DocumentType type, IServiceScope scope, string? fullName, bool remote)
    {
        _documents = documents;
        _scope = scope;
        _remote = remote;
        Type = type;
        _fullName = fullName;
        _title = fullName is null ? documents.Untitled() : Path.GetFileNameWithoutExtension(fullName);
        // Empty until the type's graph is built from the scope, which needs this document first.
        Loop = new TickLoop(new GraphBuilder().Build());
        Loop.TickCompleted += Ticked;
    }

    /// <summary>The handle a remote host names it by.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public DocumentType Type { get; }

    /// <summary>The tab's header: the file's name, or an untitled one's.</summary>
    public string Title => Volatile.Read(ref _title);

    /// <summary>The file it is kept in; null when it never was.</summary>
    public string? FullName => Volatile.Read(ref _fullName);

    /// <summary>Whether the content differs from what was last read or saved.</summary>
    public abstract bool IsChanged { get; }

    /// <summary>The document's own engine loop.</summary>
    public TickLoop Loop { get; }

    /// <summary>The document's own services: its scope, where <see cref="Document"/> is this.</summary>
    public IServiceProvider Services => _scope.ServiceProvider;

    /// <summary>Completes once everything committed so far is applied and has ticked.</summary>
    /// <exception cref="InvalidOperationException">The document is closed, or closes first.</exception>
    public Task WhenSettled(CancellationToken cancellationToken)
    {
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        long asked;
        using (_gate.EnterScope())
        {
            if (_closed)
                return Task.FromException(Closed());
            asked = ++_asked;
            _waiting.Add((asked, settled));
        }
        // Applied in the mailbox's order, so the tick after it has seen every commit before it.
        Loop.Commit(tx => tx.Update(_applied, applied => Math.Max(applied, asked)));
        return settled.Task.WaitAsync(cancellationToken);
    }

    /// <summary>Names an untitled document, as from what it was made of; a kept one keeps its file's name.</summary>
    public void Retitle(string title)
    {
        if (FullName is null)
            Volatile.Write(ref _title, title);
    }

    /// <summary>Writes the content to its file.</summary>
    /// <exception cref="InvalidOperationException">It has no file yet, or this is the Demo.</exception>
    public void Save()
    {
        _documents.Edition.Refuse("Saving");
        var path = FullName ?? throw new InvalidOperationException($"{Title} has no file yet: save it as one");
        Write(path);
        Kept(path);
    }

    /// <summary>Writes the content to <paramref name="path"/>, from then on its file.</summary>
    /// <exception cref="InvalidOperationException">This is the Demo.</exception>
    /// <exception cref="ArgumentException">Not a path.</exception>
    public void SaveAs(string path)
    {
        _documents.Edition.Refuse("Saving");
        var full = Path.GetFullPath(path);
        Write(full);
        Volatile.Write(ref _fullName, full);
        Volatile.Write(ref _title, Path.GetFileNameWithoutExtension(full));
        Kept(full);
    }

    /// <summary>Stops the loop, lets the scope go once the loop is done, and leaves the list; again does nothing.</summary>
    public void Close()
    {
        List<(long Asked, TaskCompletionSource Settled)> waiting;
        using (_gate.EnterScope())
        {
            if (_closed)
                return;
            _closed = true;
            waiting = [.. _waiting];
            _waiting.Clear();
        }
        _stop.Cancel();
        foreach (var (_, settled) in waiting)
            settled.TrySetException(Closed());
        // The scope's services may be in the tick being cancelled: they go after it.
        _run.ContinueWith(_ => _scope.Dispose(), TaskScheduler.Default);
        _documents.Remove(this);
    }

    /// <summary>Writes the content, and has it as the kept one.</summary>
    private protected abstract void Write(string path);

    /// <summary>Starts the loop on <paramref name="graph"/>.</summary>
    internal void Start(ExecutableGraph graph)
    {
        Loop.Graph.Set(graph);
        _run = Task.Run(() => Loop.RunAsync(_stop.Token));
    }

    void Kept(string path)
    {
        if (!_remote)
            _documents.Recent.Add(path);
    }

    void Ticked(ExecutionReport report)
    {
        var applied = _applied.Value;
        TaskCompletionSource[] settled;
        using (_gate.EnterScope())
        {
            settled = [.. _waiting.Where(w => w.Asked <= applied).Select(w => w.Settled)];
            _waiting.RemoveAll(w => w.Asked <= applied);
        }
        foreach (var s in settled)
            s.TrySetResult();
    }

    InvalidOperationException Closed() => new($"{Title} is closed");
}

/// <summary>What this is: a document whose content is a <typeparamref name="T"/>, as one of the loop's values.</summary>
public sealed class Document<T> : Document
{
    readonly DocumentType<T> _type;
    /// <summary>The content as last read or saved; boxed so it is read and written whole.</summary>
    volatile StrongBox<T> _kept;

    internal Document(DocumentList documents, DocumentType<T> type, IServiceScope scope, T content, string? fullName, bool remote)
        : base(documents, type, scope, fullName, remote)
    {
        _type = type;
        _kept = new(content);
        Content = new Var<T>(content);
    }

    /// <summary>The content: changed only by commits on <see cref="Document.Loop"/>.</summary>
    public Var<T> Content { get; }

    public override bool IsChanged => !EqualityComparer<T>.Default.Equals(Content.Value, _kept.Value);

    private protected override void Write(string path)
    {
        var content = Content.Value;
        _type.Write(path, content);
        _kept = new(content);
    }
}
