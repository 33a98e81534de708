using System;

namespace Dravario.One.UI;

// Menu label text. On macOS underscores are stripped from a label and a literal is left as
// it is; elsewhere a label keeps its mnemonic underscore and a literal's underscores are
// doubled so they show as written.
public static class MenuText
{
    /// <summary>
    /// "_Open" shows as "Open" on macOS; elsewhere the underscore marks the access key.
    /// </summary>
    public static string Label(string text) => OperatingSystem.IsMacOS() ? text.Replace("_", "") : text;
    /// <summary>
    /// Elsewhere "my_file" becomes "my__file", which displays as "my_file".
    /// </summary>
    public static string Literal(string text) => OperatingSystem.IsMacOS() ? text : text.Replace("_", "__");
}
