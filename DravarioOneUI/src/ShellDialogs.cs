/*
 * Wraps the owner window's file pickers and a save prompt so callers get a local path, or null,
 * and a save choice.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>The file dialogs over the shell window. They need the window's storage provider, which is not
/// reachable from the view model.</summary>
public sealed class ShellDialogs(Window owner) : IShellDialogs {
    private readonly Window _owner = owner;

    public async Task<string?> PickOpen(IReadOnlyList<DocumentType> types) {
        // The first filter joins every type's own extension with the extensions it also opens,
        // then each type gets a filter of its own.
        FilePickerOpenOptions options = new() {
            Title = "Open",
            FileTypeFilter = [
                File("Everything One opens", [.. types.SelectMany(t => t.Opens.Prepend(t.Extension))]),
                .. types.Select(t => File(t.Name, t.Opens.Prepend(t.Extension))),
            ],
        };
        IReadOnlyList<IStorageFile> files = await _owner.StorageProvider.OpenFilePickerAsync(options);

        // Only a single picked file yields a path; picking none or several gives null.
        return files is [{ } file] ? file.TryGetLocalPath() : null;
    }

    public async Task<string?> PickSaveAs(Document document) {
        FilePickerSaveOptions options = new() {
            Title = "Save As",
            SuggestedFileName = document.Title,
            DefaultExtension = document.Type.Extension,
            FileTypeChoices = [File(document.Type.Name, [document.Type.Extension])],
        };
        IStorageFile? file = await _owner.StorageProvider.SaveFilePickerAsync(options);

        // Null when the dialog is cancelled or the file has no local path.
        return file?.TryGetLocalPath();
    }

    public Task<SaveChoice> AskSave(Document document) => new SavePrompt(document.Title).ShowDialog<SaveChoice>(_owner);

    /// <summary>
    /// Each extension gets a leading star, so one given as ".abc" becomes the pattern "*.abc".
    /// </summary>
    internal static FilePickerFileType File(string name, IEnumerable<string> extensions) => new(name) { Patterns = [.. extensions.Select(x => "*" + x)] };
}
