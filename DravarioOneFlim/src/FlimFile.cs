using System.Text.Json;
using System.Text.Json.Serialization;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// The .flim file: an analysis as the suite's tagged JSON, written and read through the kernel's
/// own JSON file. Fit errors may be NaN, so the analysis is serialized here with named floating
/// literals and handed to the kernel as an element.
/// </summary>
public static class FlimFile
{
    private const string Format = "one-flim/1";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
            | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>The analysis as JSON, the way the file holds it (without the format tag).</summary>
    public static string ToJson(FlimAnalysis analysis) => JsonSerializer.Serialize(analysis, Options);

    /// <summary>The analysis <see cref="ToJson"/> wrote.</summary>
    /// <exception cref="InvalidDataException">Not an analysis.</exception>
    private static FlimAnalysis FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<FlimAnalysis>(json, Options)
                ?? throw new InvalidDataException("no analysis");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"not an analysis: {ex.Message}", ex);
        }
    }

    /// <exception cref="InvalidDataException">Not a .flim file.</exception>
    public static FlimAnalysis Read(string path) =>
        FromJson(OneJsonFile.Read<JsonElement>(path, Format).GetRawText());

    public static void Write(string path, FlimAnalysis analysis) =>
        OneJsonFile.Write(path, Format, JsonSerializer.SerializeToElement(analysis, Options));
}
