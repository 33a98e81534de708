#nullable enable
using Dravario.Forky;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: a kind of document: its name, its own file extension and the others it opens;
/// a feature registers one as a <see cref="DocumentType"/> singleton by deriving from
/// <see cref="DocumentType{T}"/>, which makes, reads and writes the content.
/// </summary>
public abstract class DocumentType
{
    /// <summary>What File ▸ New and the pickers call it, and the name a remote host makes one by.</summary>
    public abstract string Name { get; }

    /// <summary>Its own files' extension, with the dot: what it saves as.</summary>
    public abstract string Extension { get; }

    /// <summary>The other extensions, with the dot, it makes a new document of (imports).</summary>
    public virtual IReadOnlyList<string> Opens => [];

    /// <summary>A document of this type in <paramref name="scope"/>: blank, or read from its own <paramref name="path"/>.</summary>
    internal abstract Document Make(DocumentList documents, IServiceScope scope, string? path, bool remote);

    /// <summary>The bot graph of a document made here, once its scope holds it.</summary>
    internal abstract ExecutableGraph GraphOf(Document document);

    /// <summary>Takes the file of one of <see cref="Opens"/> into a document made here.</summary>
    internal abstract void ImportInto(Document document, string path);
}

/// <summary>What this is: a kind of document whose content is a <typeparamref name="T"/>.</summary>
public abstract class DocumentType<T> : DocumentType
{
    /// <summary>The content of a blank document.</summary>
    public abstract T New();

    /// <summary>The content of one of its own files.</summary>
    /// <exception cref="InvalidDataException">Not a file of this type.</exception>
    /// <exception cref="IOException">Not readable.</exception>
    public abstract T Read(string path);

    /// <summary>Writes the content as one of its own files.</summary>
    public abstract void Write(string path, T content);

    /// <summary>
    /// The document's bot graph, built from its scope once the scope holds the document and its
    /// loop is there; whatever else must run with the document is resolved here too. Empty unless
    /// the type has one.
    /// </summary>
    public virtual ExecutableGraph Graph(Document<T> document) => new GraphBuilder().Build();

    /// <summary>Takes a file of one of <see cref="DocumentType.Opens"/> into a new document, running.</summary>
    /// <exception cref="InvalidDataException">Not such a file.</exception>
    public virtual void Import(Document<T> document, string path) =>
        throw new NotSupportedException($"A {Name} takes no {Path.GetExtension(path)} file");

    internal override Document Make(DocumentList documents, IServiceScope scope, string? path, bool remote) =>
        new Document<T>(documents, this, scope, path is null ? New() : Read(path), path, remote);

    internal override ExecutableGraph GraphOf(Document document) => Graph((Document<T>)document);

    internal override void ImportInto(Document document, string path) => Import((Document<T>)document, path);
}
