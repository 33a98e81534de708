/*
 * Exposes a constant hash string and a constant UTC timestamp.
 */
namespace Dravario.Runtime;

public static class BuildInfo
{
    public static string Hash => "6fd7dbd9ad283394";
    public static DateTime Time => new DateTime(639291645097847042L, DateTimeKind.Utc);
}
