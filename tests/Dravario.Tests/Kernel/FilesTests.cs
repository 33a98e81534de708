/*
 * Checks the three on-disk forms the kernel uses: ProfileStore entries keyed by a serial and a
 * format tag, and single JSON and SQLite files stamped with a format tag. Every read names the tag
 * it expects, and a file with another tag or with none is refused with InvalidDataException. The
 * SQLite test also shows that a write whose fill throws leaves the earlier file readable.
 */
using Dravario.One.Kernel;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dravario.Tests.Kernel;

public class FilesTests
{
    /// <summary>
    /// A record, so Assert.Equal compares values rather than references.
    /// </summary>
    sealed record Profile(string Name, double Gain);

    [Fact]
    public void ProfilesRoundTripAndAnotherFormatIsNotOne()
    {
        using var temp = new TempFolder();
        var store = new ProfileStore(temp.File("profiles"));
        // An empty store gives an empty GetAll and a null Get rather than throwing.
        Assert.Empty(store.GetAll<Profile>("one-profile/1"));
        Assert.Null(store.Get<Profile>("SN-1", "one-profile/1"));

        store.Put("SN-2", "one-profile/1", new Profile("b", 2));
        store.Put("SN-1", "one-profile/1", new Profile("a", 1.5));
        store.Put("SN-3", "other/1", new Profile("c", 3));

        Assert.Equal(new Profile("a", 1.5), store.Get<Profile>("SN-1", "one-profile/1"));
        // GetAll returns only the entries under the asked format, ordered by key: SN-1 comes first
        // though it was put second, and SN-3 under other/1 is left out.
        Assert.Equal([("SN-1", new Profile("a", 1.5)), ("SN-2", new Profile("b", 2))], store.GetAll<Profile>("one-profile/1"));
        // An entry that exists under another format throws instead of reading as absent.
        Assert.Throws<InvalidDataException>(() => store.Get<Profile>("SN-3", "one-profile/1"));
    }

    [Fact]
    public void JsonFilesRoundTripAndRefuseAnotherFormat()
    {
        using var temp = new TempFolder();
        var file = temp.File("deep/a.json");
        OneJsonFile.Write(file, "one-a/1", new Profile("x", 0.25));

        Assert.Equal(new Profile("x", 0.25), OneJsonFile.Read<Profile>(file, "one-a/1"));
        // The message names both the found and the expected tag.
        Assert.Contains("format 'one-a/1', expected 'one-b/1'",
            Assert.Throws<InvalidDataException>(() => OneJsonFile.Read<Profile>(file, "one-b/1")).Message);
        // Valid JSON without a format field.
        File.WriteAllText(file, """{"name":"x"}""");
        Assert.Contains("no format tag", Assert.Throws<InvalidDataException>(() => OneJsonFile.Read<Profile>(file, "one-a/1")).Message);
        // An array value is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => OneJsonFile.Write(file, "one-a/1", new[] { 1 }));
        // Writing below a path that is already a file fails with IOException.
        Assert.Throws<IOException>(() => OneJsonFile.Write(temp.File("deep/a.json/b.json"), "one-a/1", new Profile("y", 1)));
    }

    [Fact]
    public void SqliteFilesRoundTripAndRefuseAnotherFormat()
    {
        using var temp = new TempFolder();
        var file = temp.File("a.db");
        OneSqliteFile.Write(file, "one-db/1", db =>
        {
            using var command = db.CreateCommand();
            command.CommandText = "CREATE TABLE t(v INTEGER); INSERT INTO t VALUES(7)";
            command.ExecuteNonQuery();
        });

        // Scalar reads back the 7 that the fill inserted.
        Assert.Equal(7L, OneSqliteFile.Read(file, "one-db/1", Scalar));
        Assert.Throws<InvalidDataException>(() => OneSqliteFile.Read(file, "other/1", Scalar));
        Assert.Throws<FileNotFoundException>(() => OneSqliteFile.Read(temp.File("none.db"), "one-db/1", Scalar));

        // A failed fill leaves the kept file as it was.
        Assert.Throws<InvalidOperationException>(() => OneSqliteFile.Write(file, "one-db/1", _ => throw new InvalidOperationException()));
        // The 7 is still there after the failed write.
        Assert.Equal(7L, OneSqliteFile.Read(file, "one-db/1", Scalar));

        // A database without the tag is not one of the suite's.
        var bare = temp.File("bare.db");
        // Pooling=False keeps a pooled connection from holding bare.db open once this block ends.
        using (var db = new SqliteConnection($"Data Source={bare};Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "CREATE TABLE t(v INTEGER)";
            command.ExecuteNonQuery();
        }
        Assert.Contains("no format tag", Assert.Throws<InvalidDataException>(() => OneSqliteFile.Read(bare, "one-db/1", Scalar)).Message);
    }

    /// <summary>
    /// SQLite hands INTEGER back as long, so the cast holds for the single value in t.
    /// </summary>
    static long Scalar(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT v FROM t";
        return (long)command.ExecuteScalar()!;
    }
}
