using Dapper;
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;
using Dormedex.Tests.Import;
using Microsoft.Data.Sqlite;

namespace Dormedex.Tests.App;

public class ImportWorkspaceTests
{
    [Fact]
    public async Task Client_import_shows_the_counts_and_a_failing_vendors_warning()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);
        var client = Path.Combine(shell.Dir, "client.db");
        using (var conn = new SqliteConnection($"Data Source={client};Pooling=False"))
        {
            // GM_Match without GM_Kit: GEDmatch fails, FTDNA imports.
            conn.Execute("CREATE TABLE GM_Match (kita TEXT, kitb TEXT, shared REAL, largest REAL);" + ClientImportTests.FtdnaTables);
        }
        shell.Picker.Next = client;
        var import = shell.Get<ImportViewModel>();

        await import.ImportClientDatabaseCommand.ExecuteAsync(null);

        Assert.Contains("FTDNA: 2 new people", import.Summary);
        Assert.Contains("GEDmatch import failed", import.Summary);
    }
}
