/*
 * Looks up named colour-map options in a generated catalogue and hands out copies.
 */
namespace Dravario.Runtime.Colors.Cet
{
    public static class ColorCETLibrary
    {
        public static IReadOnlyCollection<string> Names => OriginalCMapsGenerated.Catalogue.Keys;

        public static CMapOptions Get(string name)
        {
            var opts = OriginalCMapsGenerated.Catalogue[name];
            // Cloning keeps the caller's edits out of the shared catalogue entry.
            return opts.Clone();
        }

    }
}
