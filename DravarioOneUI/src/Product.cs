namespace Dravario.One.UI;

// The product's name, and the one way a window or document title is composed from it:
// a non-empty suffix is appended after a space.
public static class Product
{
    public const string Name = "Dravario One";

    /// <summary>
    /// An empty suffix gives "Dravario One"; "Notes" gives "Dravario One Notes".
    /// </summary>
    public static string Title(string suffix) =>
        suffix.Length > 0 ? Name + " " + suffix : Name;
}
