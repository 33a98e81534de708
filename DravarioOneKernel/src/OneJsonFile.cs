#nullable enable
using System.Text.Json;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the suite's JSON files, and what is true of all of them: they are
/// kept, on whatever would be one that claims them: a file whose format it cannot
/// name is not it, and one whose format it knows but whose claim it will not make is
/// one's own (its readers' claim), else may perfectly be another's.
/// </summary>
/// <remarks>The format tag sits at the top of the object: the suite's file that is JSON.</remarks>
public static class OneJsonFile
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading, the same on read and write, so a
    /// file round-trips.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the content of the one of the file tagged with it.
    /// </summary>
    /// <exception cref="InvalidDataException">Not read back by one that is tagged <paramref name="format"/>.</exception>
    public static T Read<T>(string path, string format)
    {
        try
        {
            // The whole file is read into memory first, so a large file costs its full size before
            // the tag is checked.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // Anything but an object with a string "format" counts as untagged, including an array
            // or a number tag.
            var tag = root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("format", out var found) &&
                found.ValueKind == JsonValueKind.String ? found.GetString() : null;
            // Compared ordinally and case-sensitively: a tag differing only in case is another
            // format.
            if (tag != format)
                throw new InvalidDataException(tag == null
                    ? $"no format tag, expected '{format}'"
                    : $"format '{tag}', expected '{format}'");
            // The null-forgiving is for a literal null, which cannot reach here since the root was
            // already an object.
            return JsonSerializer.Deserialize<T>(root, Options)!;
        }
        catch (JsonException ex)
        {
            // Only parse and deserialize failures are wrapped; IO errors pass through unchanged
            // for callers to tell apart.
            throw new InvalidDataException($"not '{format}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads a file the application would keep anyway, setting it aside where that
    /// could not be any good: kept, under another name, where it does not read or
    /// <paramref name="fault"/> finds something wrong with it; left where it is
    /// when it cannot be moved.
    /// </summary>
    /// <remarks>
    /// An unreadable file is the product's decision to make, which means doing
    /// something with it (use what there is, empty; moving it is the decline): but not
    /// as though it never had been there, and not by damaging it, only naming it
    /// otherwise, so that it is still there, and never in the way of what is kept
    /// next.
    /// </remarks>
    public static (T? Value, string? Fault) ReadOrSetAside<T>(string path, string format,
        Func<T, string?> fault) where T : class
    {
        // Missing is neither a value nor a fault: the caller starts empty with nothing to report.
        if (!File.Exists(path))
            return (null, null);
        string message;
        try
        {
            var content = Read<T>(path, format);
            // What the content itself reports as not good enough; said in the file's
            // own terms rather than as one that did not read back.
            if (fault(content) is not { } problem)
                return (content, null);
            // A fault reported by the content is treated just like a read failure: the file is set
            // aside too.
            message = problem;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            message = ex.Message;
        }
        // Kept where that is possible, so that whatever is wrong with it is still
        // there to be seen; where it cannot be moved, only the reason is told.
        var setAside = path + ".unreadable";
        try
        {
            // Overwrites any earlier .unreadable, so only the latest bad copy is kept.
            File.Move(path, setAside, overwrite: true);
            return (null, $"{path} did not read, and is kept as {Path.GetFileName(setAside)}: {message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Staying in place means the next start finds and reports the same file again.
            return (null, $"{path} did not read: {message}");
        }
    }

    /// <summary>
    /// Writes the content of the file, tagged with the format.
    /// </summary>
    /// <remarks>
    /// From a serialization of it, which has to be a single object; the file is
    /// written aside first and moved over the old one once it is finished.
    /// </remarks>
    /// <exception cref="ArgumentException">The content is not an object, or is one with a "format" of its own.</exception>
    public static void Write<T>(string path, string format, T content)
    {
        // Serialized before anything touches the disk, so bad content never leaves a .tmp behind.
        var serialized = JsonSerializer.SerializeToElement(content, Options);
        // The tag is always written first and only once; content with its own "format" would
        // produce a duplicate key.
        if (serialized.ValueKind != JsonValueKind.Object || serialized.TryGetProperty("format", out _))
            throw new ArgumentException("The content is an object with no 'format' of its own");
        Folders.Make(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A fixed temp name: two writers to the same path at once would share it.
        var temp = path + ".tmp";
        try
        {
            using (var stream = File.Create(temp))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                NewLine = "\n",
            }))
            {
                writer.WriteStartObject();
                writer.WriteString("format", format);
                foreach (var property in serialized.EnumerateObject())
                    property.WriteTo(writer);
                writer.WriteEndObject();
            }
            // The move replaces the old file only after the writer is flushed and closed, so a
            // failed write leaves the old file intact.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Deleting a temp that was never created does not throw, so the original exception is
            // what escapes.
            File.Delete(temp);
            throw;
        }
    }
}
