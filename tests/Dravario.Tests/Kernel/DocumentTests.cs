/*
 * Exercises the kernel's document list with one text document type registered beside it, over
 * files in a temporary folder. Each test builds its own service provider, opens or adds documents
 * through DocumentList, and checks titles, change flags and the recent files. It also checks the
 * exceptions thrown for an unsupported, unreadable or missing file and for saving in the demo.
 * Edits made through a document's Loop show up later, so the tests await WhenSettled or poll with
 * Eventually.True before asserting on them.
 */
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.Kernel;

public class DocumentTests
{
    /// A type of the test's own: text, its own ".txt", and ".log" taken in.
    sealed class TextType : DocumentType<string>
    {
        public override string Name => "Text";
        public override string Extension => ".txt";
        public override IReadOnlyList<string> Opens => [".log"];
        public override string New() => "";
        /// <summary>
        /// Content that starts with '!' is refused with InvalidDataException, so a file with the
        /// type's own extension can still fail to read.
        /// </summary>
        public override string Read(string path) =>
            File.ReadAllText(path) is var text && text.StartsWith('!') ? throw new InvalidDataException("not text") : text;
        public override void Write(string path, string content) => File.WriteAllText(path, content);
        /// <summary>
        /// Import handles the extensions in Opens: the title comes from the file name, and the text
        /// is committed through the document's loop. The result is a changed document with no
        /// FullName, as AnImportIsANewUntitledUnsavedDocument checks.
        /// </summary>
        public override void Import(Document<string> document, string path)
        {
            document.Retitle(Path.GetFileNameWithoutExtension(path));
            document.Loop.Commit(tx => tx.Set(document.Content, File.ReadAllText(path)));
        }
    }

    /// <summary>
    /// The app and profile folders sit inside the temp folder, and demo is passed straight through
    /// to AddKernel. TextType is registered as a DocumentType singleton so that DocumentList can
    /// offer it.
    /// </summary>
    static ServiceProvider Kernel(TempFolder temp, bool demo = false) =>
        new ServiceCollection().AddKernel(temp.File("app"), temp.File("profiles"), demo: demo)
            .AddSingleton<DocumentType, TextType>().BuildServiceProvider();

    [Fact]
    public async Task OpenEditSaveAsAndClose()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "alpha");
        using var services = Kernel(temp);
        var documents = services.GetRequiredService<DocumentList>();

        var document = (Document<string>)documents.Open(temp.File("a.txt"));
        // A path with a "." segment that names the same file gives back the already open instance
        // instead of a second document.
        Assert.Same(document, documents.Open(Path.Combine(temp.Path, ".", "a.txt")));
        // The document's own Services resolve Document to this same instance.
        Assert.Same(document, document.Services.GetRequiredService<Document>());
        Assert.Equal(("a", "alpha", false), (document.Title, document.Content.Value, document.IsChanged));
        // ListVar changes only once the kernel loop runs, so it is polled rather than read once.
        Assert.True(Eventually.True(() => documents.ListVar.Value.SequenceEqual([document])));

        // The edit goes through the loop, and IsChanged is read only after WhenSettled has let
        // that commit land.
        document.Loop.Commit(tx => tx.Set(document.Content, "beta"));
        await document.WhenSettled(CancellationToken.None);
        Assert.True(document.IsChanged);

        // SaveAs moves the document to the new file: the title and FullName follow it, and
        // IsChanged clears. The new file goes in front of the one it was opened from in the recent
        // files.
        document.SaveAs(temp.File("b.txt"));
        Assert.Equal(("b", temp.File("b.txt"), false), (document.Title, document.FullName, document.IsChanged));
        Assert.Equal("beta", File.ReadAllText(temp.File("b.txt")));
        Assert.Equal([temp.File("b.txt"), temp.File("a.txt")], documents.Recent.Files);

        document.Close();
        Assert.Empty(documents);
        Assert.True(Eventually.True(() => documents.ListVar.Value.Count == 0));
        // Once the document is closed, waiting on it throws instead of waiting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => document.WhenSettled(CancellationToken.None));
    }

    [Fact]
    public void ARemoteHostsFilesStayOutOfTheRecentFiles()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "alpha");
        using var services = Kernel(temp);
        var documents = services.GetRequiredService<DocumentList>();

        // With true as the second argument, as the remote host opens files, neither this open nor
        // either SaveAs adds an entry to the recent files. That includes the SaveAs on a freshly
        // added document.
        var document = documents.Open(temp.File("a.txt"), true);
        document.SaveAs(temp.File("b.txt"));
        documents.Add(documents.Types[0], true).SaveAs(temp.File("c.txt"));

        Assert.Empty(documents.Recent.Files);
    }

    [Fact]
    public async Task AnImportIsANewUntitledUnsavedDocument()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("run.log"), "gamma");
        using var services = Kernel(temp);
        var documents = services.GetRequiredService<DocumentList>();

        var document = (Document<string>)documents.Open(temp.File("run.log"));
        await document.WhenSettled(CancellationToken.None);

        // The title is the file name without ".log", and there is no FullName. The document counts
        // as changed, so Save has no path to write to and throws.
        Assert.Equal(("run", null, "gamma", true), (document.Title, document.FullName, document.Content.Value, document.IsChanged));
        Assert.Throws<InvalidOperationException>(document.Save);
    }

    [Fact]
    public void WhatDoesNotOpenLeavesNoDocument()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("bad.txt"), "!");
        File.WriteAllText(temp.File("a.png"), "");
        using var services = Kernel(temp);
        var documents = services.GetRequiredService<DocumentList>();

        // The three failures each throw their own exception: no type takes ".png", TextType
        // refuses the '!' content, and the file may not exist. None of them leaves a document or a
        // recent entry behind.
        Assert.Throws<NotSupportedException>(() => documents.Open(temp.File("a.png")));
        Assert.Throws<InvalidDataException>(() => documents.Open(temp.File("bad.txt")));
        Assert.Throws<FileNotFoundException>(() => documents.Open(temp.File("none.txt")));
        Assert.Empty(documents);
        Assert.Empty(documents.Recent.Files);
    }

    [Fact]
    public void TheDemoSavesNothingAndKeepsNoRecentFiles()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "alpha");
        using var services = Kernel(temp, demo: true);
        var documents = services.GetRequiredService<DocumentList>();

        var document = documents.Open(temp.File("a.txt"));
        // In the demo, Save and SaveAs both throw before anything is written, and no recent.json
        // appears in the app folder.
        Assert.Throws<InvalidOperationException>(document.Save);
        Assert.Throws<InvalidOperationException>(() => document.SaveAs(temp.File("b.txt")));
        Assert.False(File.Exists(temp.File("b.txt")));
        Assert.Empty(documents.Recent.Files);
        Assert.False(File.Exists(temp.File("app/recent.json")));
    }
}
