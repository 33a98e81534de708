using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;
using Dravario.Proto.OneV1;
using Settings = Dravario.One.Kernel.Settings;
using Theme = Dravario.Proto.OneV1.Theme;
using RemoteAccess = Dravario.Proto.OneV1.RemoteAccess;

namespace Dravario.One.Remote;

/// <summary>
/// The app's One service: how a host's connection reaches the kernel's open documents
/// and the app's settings. Its methods open, create, save, settle and close the same
/// documents the desktop shows, and read and change the settings.
///
/// A refusal names a document the host does not have, a type there is no such
/// document kind of, or a change the document's state does not allow: each is the
/// host asking the impossible, not the kernel failing.
/// </summary>
public sealed class OneService(IServiceProvider kernel)
{
    private readonly DocumentList _documents = kernel.GetRequiredService<DocumentList>();
    private readonly Settings _settings = kernel.GetRequiredService<Settings>();

    /// <summary>Registers each of the service's methods under its request's own: number and handling together.</summary>
    public void Map(Dispatcher d)
    {
        d.Add<Nothing, AppInfo>(OneMethod.Info, Info);
        d.Add<Nothing, ListDocumentsReply>(OneMethod.ListDocuments, ListDocuments);
        d.Add<OpenRequest, DocumentInfo>(OneMethod.Open, Open);
        d.Add<NewRequest, DocumentInfo>(OneMethod.New, New);
        d.Add<DocumentRequest, DocumentInfo>(OneMethod.Save, Save);
        d.Add<SaveAsRequest, DocumentInfo>(OneMethod.SaveAs, SaveAs);
        d.Add<CloseRequest, Nothing>(OneMethod.Close, Close);
        d.Add<DocumentRequest, DocumentInfo>(OneMethod.Settle, Settle);
        d.Add<Nothing, Proto.OneV1.Settings>(OneMethod.GetSettings, GetSettings);
        d.Add<SetThemeRequest, Proto.OneV1.Settings>(OneMethod.SetTheme, SetTheme);
        d.Add<SetRemoteAccessRequest, Proto.OneV1.Settings>(OneMethod.SetRemoteAccess, SetRemoteAccess);
        d.Add<SetHeldMemoryRequest, Proto.OneV1.Settings>(OneMethod.SetHeldMemory, SetHeldMemory);
    }

    /// <summary>What the desktop is, as a build of it reports it of itself.</summary>
    private AppInfo Info(Nothing request, CancellationToken ct)
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        return new AppInfo
        {
            Product = assembly?.GetName().Name ?? "",
            Version = assembly is null ? "" : BuildStamp.Version(assembly),
            BuildHash = assembly is null ? "" : BuildStamp.Metadata(assembly, "BuildHash")
        };
    }

    /// <summary>Every open document, and the types one could be created as.</summary>
    private ListDocumentsReply ListDocuments(Nothing request, CancellationToken ct)
    {
        var reply = new ListDocumentsReply();
        reply.Documents.AddRange(_documents.Select(Describe));
        reply.TypeNames.AddRange(_documents.Types.Select(t => t.Name));
        return reply;
    }

    /// <summary>Opens the file's document and waits for it to settle.</summary>
    private DocumentInfo Open(OpenRequest request, CancellationToken ct)
    {
        Document document = Refusal.Guard(() => _documents.Open(request.Path, true));
        Settled(document, ct);
        return Describe(document);
    }

    /// <summary>Adds a blank document of the named type the edition offers, and settles it.</summary>
    private DocumentInfo New(NewRequest request, CancellationToken ct)
    {
        DocumentType type = _documents.Types.FirstOrDefault(t => t.Name == request.Type)
            ?? throw Refusal.Invalid(
                $"No document type '{request.Type}': the " +
                $"types are {string.Join(", ", _documents.Types.Select(t => t.Name))}");

        Document document = _documents.Add(type, true);
        Settled(document, ct);
        return Describe(document);
    }

    /// <summary>Saves the open document where it already is.</summary>
    private DocumentInfo Save(DocumentRequest request, CancellationToken ct)
    {
        Document document = Find(request.Id);
        Refusal.Guard(document.Save);
        return Describe(document);
    }

    /// <summary>Saves the open document in the caller's own file.</summary>
    private DocumentInfo SaveAs(SaveAsRequest request, CancellationToken ct)
    {
        Document document = Find(request.Id);
        Refusal.Guard(() => document.SaveAs(request.Path));
        return Describe(document);
    }

    /// <summary>Closes the open document; an unsaved one is a refusal unless its discard is asked.</summary>
    private Nothing Close(CloseRequest request, CancellationToken ct)
    {
        Document document = Find(request.Id);
        if (document.IsChanged && !request.Discard && !_documents.Edition.IsDemo)
        {
            throw Refusal.State($"{document.Title} has unsaved changes: save it, or close with discard");
        }

        document.Close();
        return new Nothing();
    }

    /// <summary>Awaits the open document's settling, and reports it.</summary>
    private DocumentInfo Settle(DocumentRequest request, CancellationToken ct)
    {
        Document document = Find(request.Id);
        Settled(document, ct);
        return Describe(document);
    }

    /// <summary>What this app's own settings are now, as they are to edit.</summary>
    private Proto.OneV1.Settings GetSettings(Nothing request, CancellationToken ct) =>
        new()
        {
            Theme = Of(_settings.Theme),
            RemoteAccess = Of(_settings.RemoteAccess),
            HeldGigabytes = _settings.HeldBytes / (double)Settings.Gigabyte
        };

    /// <summary>Sets the held-memory budget in gigabytes, or clears it where it is not given.</summary>
    private Proto.OneV1.Settings SetHeldMemory(SetHeldMemoryRequest request, CancellationToken ct)
    {
        Refusal.Guard(() => _settings.SetHeldGigabytes(request.HasGigabytes ? request.Gigabytes : null));
        return GetSettings(new Nothing(), ct);
    }

    /// <summary>Sets the theme to the named one.</summary>
    private Proto.OneV1.Settings SetTheme(SetThemeRequest request, CancellationToken ct)
    {
        _settings.SetTheme(Of(request.Theme));
        return GetSettings(new Nothing(), ct);
    }

    /// <summary>Sets whether a remote host reaches this app.</summary>
    private Proto.OneV1.Settings SetRemoteAccess(SetRemoteAccessRequest request, CancellationToken ct)
    {
        Refusal.Guard(() => _settings.SetRemoteAccess(Of(request.RemoteAccess)));
        return GetSettings(new Nothing(), ct);
    }

    /// <summary>
    /// Waits for the document's settling, cancelled where the call is, its failure given
    /// as a refusal and the cancellation as the caller's own.
    /// </summary>
    private static void Settled(Document document, CancellationToken ct) =>
        Refusal.Wait(() => document.WhenSettled(ct));

    /// <summary>The open document with the method's id, or its refusal.</summary>
    private Document Find(string id) => Handles.Find(_documents, id);

    /// <summary>What is true of a document, in its current editing state.</summary>
    private static DocumentInfo Describe(Document document) => Handles.Describe(document);

    /// <summary>This app's theme as the contract's own.</summary>
    private static Theme Of(One.Kernel.Theme theme) => theme switch
    {
        One.Kernel.Theme.System => Theme.System,
        One.Kernel.Theme.Light => Theme.Light,
        One.Kernel.Theme.Dark => Theme.Dark,
        _ => Theme.System
    };

    /// <summary>A contract theme as this app's own, an unknown one refusing the set.</summary>
    private static One.Kernel.Theme Of(Theme theme) => theme switch
    {
        Theme.System => One.Kernel.Theme.System,
        Theme.Light => One.Kernel.Theme.Light,
        Theme.Dark => One.Kernel.Theme.Dark,
        _ => throw Refusal.Invalid($"No theme {(int)theme}")
    };

    /// <summary>An access as the contract's own.</summary>
    private static RemoteAccess Of(One.Kernel.RemoteAccess access) => access switch
    {
        One.Kernel.RemoteAccess.Network => RemoteAccess.Network,
        _ => RemoteAccess.Off
    };

    /// <summary>A contract access as this app's own, an unknown one refusing the set.</summary>
    private static One.Kernel.RemoteAccess Of(RemoteAccess access) => access switch
    {
        RemoteAccess.Off => One.Kernel.RemoteAccess.Off,
        RemoteAccess.Network => One.Kernel.RemoteAccess.Network,
        _ => throw Refusal.Invalid($"No remote access {(int)access}")
    };
}
