/*
 * Tests of DormedexDatabase creation, opening, backup, read-only handles and transactions,
 * together with DormedexSchemaEnsure and the client file factory. Failures surface as a
 * DormedexDatabaseException whose Problem value the tests compare, never its message text. Tests
 * that create their own folder delete it afterwards in a finally block.
 */
using Dapper;
using Dormedex.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dormedex.Tests.Data;

public class DormedexDatabaseTests
{
    [Fact]
    public async Task CreateNew_then_open_reads_version_3()
    {
        // The path is kept outside the using block so the test can check that disposing the test
        // database deletes its file.
        string path;
        await using (var t = await TestDb.CreateAsync())
        {
            path = t.Db.FilePath;
            await using var db = await DormedexDatabase.OpenAsync(path);
            var version = await db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT Version FROM Settings"));
            Assert.Equal(DormedexSchema.CurrentVersion, version);
        }
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task CreateNew_refuses_an_existing_file()
    {
        await using var t = await TestDb.CreateAsync();
        var ex = await Assert.ThrowsAsync<DormedexDatabaseException>(() => DormedexDatabase.CreateNewAsync(t.Db.FilePath));
        Assert.Equal(DormedexDatabaseProblem.FileAlreadyExists, ex.Problem);
    }

    [Theory]
    [InlineData("missing", DormedexDatabaseProblem.FileNotFound)]
    [InlineData("text", DormedexDatabaseProblem.NotSqliteOrEncrypted)]
    [InlineData("CREATE TABLE Other (Id INTEGER)", DormedexDatabaseProblem.NotADormedexDatabase)]
    [InlineData("CREATE TABLE Settings (Version INTEGER); CREATE TABLE Person (Id INTEGER)", DormedexDatabaseProblem.UnsupportedVersion)]
    [InlineData("CREATE TABLE Settings (Version INTEGER); CREATE TABLE Relatives (Id INTEGER)", DormedexDatabaseProblem.UnsupportedVersion)]
    public async Task Open_rejects_files_that_are_not_v3(string content, DormedexDatabaseProblem expected)
    {
        var dir = TestDb.NewFolder();
        var path = Path.Combine(dir, "other.db");
        try
        {
            // "missing" writes nothing, "text" writes plain text, and any other content is run as
            // SQL to build a SQLite file of that shape.
            if (content == "text")
                await File.WriteAllTextAsync(path, "This is not a database file at all.");
            else if (content != "missing")
            {
                // Pooling is turned off so that disposal really closes the file, letting the
                // folder be deleted in the finally block.
                await using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
                await conn.OpenAsync();
                await conn.ExecuteAsync(content);
            }
            var ex = await Assert.ThrowsAsync<DormedexDatabaseException>(() => DormedexDatabase.OpenAsync(path));
            Assert.Equal(expected, ex.Problem);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Backup_twice_in_a_row_gives_two_openable_copies()
    {
        await using var t = await TestDb.CreateAsync();
        var first = await t.Db.BackupAsync();
        var second = await t.Db.BackupAsync();

        // Two backups taken back to back get distinct paths.
        Assert.NotEqual(first, second);
        foreach (var copy in new[] { first, second })
        {
            await using var db = await DormedexDatabase.OpenReadOnlyAsync(copy);
            Assert.Equal(3L, await db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT Version FROM Settings")));
        }
    }

    [Fact]
    public async Task Read_only_handle_refuses_writes()
    {
        await using var t = await TestDb.CreateAsync();
        await using var db = await DormedexDatabase.OpenReadOnlyAsync(t.Db.FilePath);
        var ex = await Assert.ThrowsAsync<DormedexDatabaseException>(() => db.WriteAsync(c => c.ExecuteAsync("DELETE FROM Settings")));
        // A write on a read-only handle fails with the ReadOnly problem.
        Assert.Equal(DormedexDatabaseProblem.ReadOnly, ex.Problem);
    }

    [Fact]
    public async Task WriteInTransaction_rolls_back_when_the_work_throws()
    {
        await using var t = await TestDb.CreateAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Db.WriteInTransactionAsync<int>(async (c, tx) =>
        {
            await c.ExecuteAsync("UPDATE Settings SET Version = 99", transaction: tx);
            throw new InvalidOperationException();
        }));
        // The Version change is rolled back when the work throws, leaving 3.
        Assert.Equal(3L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT Version FROM Settings")));
    }

    [Fact]
    public async Task Client_file_gets_the_extension_tables_and_its_creator_mark()
    {
        var dir = TestDb.NewFolder();
        try
        {
            // The "1.2" passed here is recorded as the creating version.
            await using (var db = await DormedexFileFactory.CreateForClientAsync(Path.Combine(dir, "client.dormedex"), "1.2"))
            {
                Assert.True(await DormedexFileFactory.WasCreatedByClientAsync(db));
                Assert.Equal("1.2", await DormedexSchemaEnsure.GetInfoAsync(db, DormedexSchemaEnsure.InfoCreatedByVersion));
                Assert.Equal("1", await DormedexSchemaEnsure.GetInfoAsync(db, DormedexSchemaEnsure.InfoClientSchemaVersion));

                // A second run finds nothing to do.
                var again = await DormedexSchemaEnsure.EnsureAsync(db, backup: false);
                Assert.False(again.Changed);
                Assert.Empty(again.Added);
                // The second Ensure run reports no changes and still finds the unique GUID index.
                Assert.True(again.HasUniqueGuidIndex);
            }
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Ensure_restores_missing_v3_tables_indexes_columns_and_guids()
    {
        await using var t = await TestDb.CreateAsync();
        // This removes two tables, one index and one column, and inserts a relative without a
        // GUID, so that Ensure has every kind of repair to make.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            DROP TABLE AncestorHubMember; DROP TABLE AncestorHub; DROP INDEX WikiTreeIdIdx;
            ALTER TABLE Relatives DROP COLUMN DeathDate;
            INSERT INTO Relatives (RelativeName) VALUES ('No Guid');
            """));

        // Called without backup: false, so a backup is written first; the BackupPath assert checks
        // it.
        var result = await DormedexSchemaEnsure.EnsureAsync(t.Db);

        Assert.Contains("Relatives.DeathDate", result.Added);
        Assert.Contains("AncestorHub", result.Added);
        Assert.Contains("AncestorHubMember", result.Added);
        Assert.Contains("WikiTreeIdIdx", result.Added);
        // The schema-info table is reported as added as well.
        Assert.Contains("DGC_SchemaInfo", result.Added);
        // Exactly one GUID is backfilled, for the relative inserted above, and no relative is left
        // without one.
        Assert.Equal(1, result.GuidsBackfilled);
        Assert.True(File.Exists(result.BackupPath));
        Assert.Equal(0L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM Relatives WHERE PersonGuid IS NULL")));
    }
}
