using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>What the shell asks the user through dialogs: a file to open, a path to save to, and whether to save.</summary>
public interface IShellDialogs {
    Task<string?> PickOpen(IReadOnlyList<DocumentType> types);
    Task<string?> PickSaveAs(Document document);
    Task<SaveChoice> AskSave(Document document);
}

/// <summary>The answer to the save prompt.</summary>
public enum SaveChoice { Save, DontSave, Cancel }
