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
}
