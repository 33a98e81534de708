using Dravario.One.Kernel;
using Dravario.Proto.OneV1;

namespace Dravario.One.Remote;

/// <summary>
/// How a caller reaches an open document of the kernel: found by its id among the
/// open documents, and described by its id, type, title, path and changed flag.
/// </summary>
public static class Handles
{
    /// <summary>The kernel's open document of the id, or a caller's refusal.</summary>
    public static Document Find(DocumentList documents, string id)
    {
        // A malformed id is an invalid request, while a well-formed id that no open document has
        // is a missing one.
        if (!Guid.TryParse(id, out Guid guid))
        {
            throw Refusal.Invalid($"'{id}' is no document id");
        }

        // Ids compare as Guid values, so any format Guid.TryParse accepts finds the same document.
        return documents.FirstOrDefault(d => d.Id == guid) ?? throw Refusal.Missing($"No open document {id}");
    }

    /// <summary>What is true of a document, in its current editing state.</summary>
    public static DocumentInfo Describe(Document document) =>
        new()
        {
            Id = document.Id.ToString(),
            Type = document.Type.Name,
            Title = document.Title,
            Path = document.FullName ?? "",
            Changed = document.IsChanged
        };
}
