#nullable enable
namespace Dravario.License;

/// <summary>
/// What this is: the license as text: one line, the claims and their signature, each in
/// base64, joined by a dot. A message it comes in may wrap it between a begin and an end line.
/// </summary>
public static class LicenseKey
{
    /// <summary>The line a license starts after in a message.</summary>
    internal const string Begin = "-----BEGIN DRAVARIO LICENSE-----";

    /// <summary>The line a license ends before in a message.</summary>
    internal const string End = "-----END DRAVARIO LICENSE-----";

    /// <summary>
    /// Just the code out of what was pasted: what is between <see cref="Begin"/> and <see cref="End"/>
    /// when the message has them, else the whole text, with the line breaks, spaces and quote
    /// marks an e-mail adds taken out.
    /// </summary>
    public static string Filter(string pasted)
    {
        var text = pasted;
        var begin = text.IndexOf(Begin, StringComparison.Ordinal);
        if (begin >= 0)
        {
            text = text[(begin + Begin.Length)..];
            var end = text.IndexOf(End, StringComparison.Ordinal);
            if (end >= 0)
                text = text[..end];
        }
        return string.Concat(text.Where(c => !char.IsWhiteSpace(c) && c != '>'));
    }
}
