/*
 * Runs the import workspace through the shell harness. Each test makes a new database with one
 * profile and opens it through the main view model. It also writes a small client database beside
 * it, and the picker stub hands that path to the import command. The tests check the summary text,
 * one vendor failing without stopping the other, a client import followed by a GEDCOM import
 * feeding the chromosome browser and the import history, and a profile limited to existing
 * relatives.
 */
using Dapper;
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;
using Dormedex.Tests.Import;
using Microsoft.Data.Sqlite;

namespace Dormedex.Tests.App;

public class ImportWorkspaceTests
{
    /// <summary>A new database with one profile, opened through the shell, and a client database of FTDNA rows.</summary>
    private static async Task<string> OpenWithClientAsync(ShellHarness shell, ProfileEdit profile, string tables)
    {
        await shell.NewDatabaseAsync();
        await shell.Session.Profiles.CreateAsync(profile);
        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);
        var client = Path.Combine(shell.Dir, "client.db");
        // With Pooling=False the connection closes the file on dispose instead of keeping it in
        // the pool, so the import can open it afterwards.
        using (var conn = new SqliteConnection($"Data Source={client};Pooling=False"))
        {
            // The caller's extra tables run before the shared fixture tables; an empty string adds
            // none.
            conn.Execute(tables + ClientImportTests.FtdnaTables);
        }
        return client;
    }

    [Fact]
    public async Task Client_import_shows_the_counts_and_a_failing_vendors_warning()
    {
        await using var shell = new ShellHarness();
        // GM_Match without GM_Kit: GEDmatch fails, FTDNA imports.
        shell.Picker.Next = await OpenWithClientAsync(shell, new ProfileEdit("Kit A", null, null, false),
            "CREATE TABLE GM_Match (kita TEXT, kitb TEXT, shared REAL, largest REAL);");
        var import = shell.Get<ImportViewModel>();

        await import.ImportClientDatabaseCommand.ExecuteAsync(null);

        Assert.Contains("FTDNA: 2 new people", import.Summary);
        Assert.Contains("GEDmatch import failed", import.Summary);
    }

    [Fact]
    public async Task Client_then_gedcom_import_in_one_run_fills_the_tree_paints_the_segments_and_keeps_the_history()
    {
        await using var shell = new ShellHarness();
        // The profile is named Ann Lee because the GEDCOM import roots its tree at the individual
        // whose name matches the kit person's name.
        var client = await OpenWithClientAsync(shell, new ProfileEdit("Ann Lee", null, null, false), "");
        var import = shell.Get<ImportViewModel>();
        shell.Picker.Next = client;
        await import.ImportClientDatabaseCommand.ExecuteAsync(null);
        // The client import linked the kit person; the shell re-reads the active profile.
        await ShellHarness.EventuallyAsync(() => shell.Session.ActiveProfile?.RelativeId is not null);

        // The picker returns this path, and the next line writes the GEDCOM text to it before the
        // command runs.
        shell.Picker.Next = Path.Combine(shell.Dir, "tree.ged");
        await File.WriteAllTextAsync(shell.Picker.Next, GedcomImportTests.ThreeGenerations);
        await import.ImportGedcomCommand.ExecuteAsync(null);

        // Seven ancestors make three full generations: 1 + 2 + 4.
        Assert.StartsWith("Imported 7 ancestors", import.Summary);
        var browser = shell.Get<ChromosomeBrowserViewModel>();
        await browser.LoadAsync();
        var segment = Assert.Single(browser.Segments);
        Assert.Equal(("Fay", 3), (segment.Name, segment.Chr));
        var profiles = shell.Get<ProfilesViewModel>();
        await profiles.ActivateAsync();
        // The history loads without being awaited, so the test polls until both entries are there.
        await ShellHarness.EventuallyAsync(() => profiles.ImportHistory.Count == 2);
        // FTDNA: 2 match links, 1 segment, 1 ICW; GEDCOM: 7 ancestors.
        Assert.Equal([("AlnoTro Client Database", 4), ("GEDCOM", 7)],
            profiles.ImportHistory.Select(h => (h.TemplateName, h.Added)).OrderBy(h => h.TemplateName));
        // Deleting the GEDCOM entry must leave the client import's entry in place.
        await profiles.DeleteImportHistoryCommand.ExecuteAsync(profiles.ImportHistory.Single(h => h.TemplateName == "GEDCOM"));
        Assert.Equal("AlnoTro Client Database", Assert.Single(profiles.ImportHistory).TemplateName);
    }

    [Fact]
    public async Task With_existing_relatives_only_a_client_import_creates_no_one_and_skips_the_rest()
    {
        await using var shell = new ShellHarness();
        // The fourth ProfileEdit argument limits the profile to existing relatives, so the client
        // rows find no one to attach to.
        shell.Picker.Next = await OpenWithClientAsync(shell, new ProfileEdit("Kit A", null, null, true), "");
        var import = shell.Get<ImportViewModel>();

        await import.ImportClientDatabaseCommand.ExecuteAsync(null);

        Assert.StartsWith("No new data found", import.Summary);
        // Only the kit person's placeholder is created.
        Assert.Equal(1L, await shell.Session.Database!.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Relatives")));
    }
}
