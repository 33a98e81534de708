#nullable enable
using Microsoft.Data.Sqlite;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the suite's SQLite files, and what is true of all of them: they
/// are kept, on whatever would be one that claims them: a database whose format it
/// cannot name is not it, and one whose format it knows but whose claim it will not
/// make is one's own (its readers' claim), else may perfectly be another's.
/// </summary>
public static class OneSqliteFile
{
    /// <summary>
    /// One table with one row; a database without this table is reported as untagged, not as a
    /// failure.
    /// </summary>
    const string Schema = "CREATE TABLE format(tag TEXT NOT NULL)";

    /// <summary>
    /// Reads from the content of the one of the databases tagged with it.
    /// </summary>
    /// <exception cref="FileNotFoundException">There is no file at <paramref name="path"/>.</exception>
    /// <exception cref="InvalidDataException">Not read back by one that is tagged <paramref name="format"/>.</exception>
    public static T Read<T>(string path, string format, Func<SqliteConnection, T> read)
    {
        // Opened by name, before any statement of the schema has run: a database
        // created from here would only be an unreadable one in the right place.
        if (!File.Exists(path))
            throw new FileNotFoundException($"{path} is not there", path);
        try
        {
            // Read-only, so a read can never create or alter a file, even one that turns out to be
            // another format.
            using var db = Open(path, SqliteOpenMode.ReadOnly);
            var tag = Tag(db);
            if (tag != format)
                throw new InvalidDataException(tag == null
                    ? $"no format tag, expected '{format}'"
                    : $"format '{tag}', expected '{format}'");
            // The read callback runs only after the tag matches, and its own SqliteExceptions are
            // wrapped as InvalidDataException too.
            return read(db);
        }
        catch (SqliteException ex)
        {
            throw new InvalidDataException($"not '{format}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes the content of the file, made fresh, tagged with the format.
    /// </summary>
    /// <remarks>
    /// All at once, or not at all: what is there to be replaced is kept until the new
    /// one is finished, so a disk that fills up in the middle of it leaves the file
    /// as it was, not as the first of a list of things.
    /// </remarks>
    public static void Write(string path, string format, Action<SqliteConnection> fill)
    {
        Folders.Make(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        try
        {
            // Runs before opening, because SQLite would otherwise open the leftover file and add
            // to it.
            File.Delete(temp); // one that an interrupted write left would keep the old tables
            using (var db = Open(temp, SqliteOpenMode.ReadWriteCreate))
            using (var transaction = db.BeginTransaction())
            {
                // Schema, tag and content share one transaction, so a partly filled temp never
                // commits a tag.
                Run(db, Schema);
                Run(db, "INSERT INTO format VALUES($tag)", format);
                fill(db);
                transaction.Commit();
            }
            // Pooling is off and the connection disposed, so the file is released.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Runs for every failure, including one from fill; the old file at path is untouched.
            File.Delete(temp);
            // Only SQLite errors become IOException; anything thrown by fill keeps its own type.
            if (ex is SqliteException)
                throw new IOException($"{path} was not written: {ex.Message}", ex);
            throw;
        }
    }

    // The pooled connection is the library's: with the file held by one after it is
    // given back, the same path could not be renamed over afterwards.
    static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling off means disposing truly closes the file handle, which the rename after Write
        // needs.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // A failed Open disposes before rethrowing, so no half-opened connection holds the
            // file.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>The format tag of the one at <paramref name="db"/>; null when there is no tag at all.</summary>
    static string? Tag(SqliteConnection db)
    {
        using var exists = db.CreateCommand();
        exists.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'format'";
        // Checked in sqlite_master first, so a database without the table answers null instead of
        // a SQL error.
        if ((long)exists.ExecuteScalar()! == 0)
            return null;
        using var command = db.CreateCommand();
        command.CommandText = "SELECT tag FROM format";
        // Only the first row is read; a non-text tag reads as null, the same as no tag.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Binds only $tag, so this is only for statements with at most that one parameter.
    /// </summary>
    static void Run(SqliteConnection db, string sql, string? tag = null)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        if (tag != null) command.Parameters.AddWithValue("$tag", tag);
        command.ExecuteNonQuery();
    }
}
