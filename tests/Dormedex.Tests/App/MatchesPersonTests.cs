/*
 * Drives the Matches and Person view models against a database file seeded in InitializeAsync with
 * a kit profile, three match summaries, two segments for _ann and an ICW link from _ann to _cara.
 * Each test builds fresh view models through Matches() and Person(). These share the session and
 * one NavigationService, whose PersonRequested ids are collected in _requested so a test can check
 * which person the UI asked to open. SavePicker sends every export to matches.csv in the same
 * folder. DisposeAsync closes the database before deleting that folder.
 */
using Dapper;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Dormedex.Import.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dormedex.Tests.App;

/// <summary>The Matches and Person workspaces, through their view models on a fresh database.</summary>
public sealed class MatchesPersonTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the database file and the CSV export. DisposeAsync deletes the folder and everything
    /// in it.
    /// </summary>
    private readonly string _dir = TestDb.NewFolder();
    private readonly DatabaseSession _session = new(new SystemClock(), NullLogger<DatabaseSession>.Instance);
    private readonly NavigationService _navigation = new();
    /// <summary>
    /// Person ids raised by PersonRequested, in the order they were raised.
    /// </summary>
    private readonly List<long> _requested = new();
    /// <summary>
    /// Relative ids of two seeded matches, kept for the ICW and navigation assertions.
    /// </summary>
    private long _ann, _cara;

    public async Task InitializeAsync()
    {
        await _session.CreateNewAsync(Path.Combine(_dir, "test.dormedex"));
        // Match rows are written under profileId, while later reads and the filler insert use
        // _session.ActiveProfile!.Id, so both must name this profile.
        var profileId = await _session.Profiles.CreateAsync(new ProfileEdit("Kit", null, null, false));
        _session.ActiveProfile = await _session.Profiles.GetByIdAsync(profileId);
        // Three matches of the kit, Ann's segments and Ann's ICW with Cara, as the client import writes them.
        await _session.Database!.WriteInTransactionAsync((conn, tx) =>
        {
            // Bound to this connection and transaction, so all the seed rows are written in the
            // one transaction.
            using var w = new ImportWriter(conn, tx);
            // The person the segments are recorded against. Only its id is kept.
            var tester = w.ResolvePerson(2, "k0", new PersonInfo("Tester")).Id;
            // The total cM differs per match (200, 100 and 50), so the default sort has one clear
            // order.
            _ann = Match(w, profileId, "k1", "Ann Smith", 100, 30, 3);
            Match(w, profileId, "k2", "Bob Jones", 50, 20, 2);
            _cara = Match(w, profileId, "k3", "Cara Smith", 200, 60, 9);
            // Two segments on chromosomes 1 and 7, which the Person test expects back in that
            // order.
            w.InsertSegment(tester, _ann, 2, 1, 1_000_000, 9_000_000, 12.5, 3000);
            w.InsertSegment(tester, _ann, 2, 7, 2_000_000, 5_000_000, 8, 1500);
            // The ICW link from _ann to _cara that Person lists and can open.
            w.InsertIcw(_ann, _cara, 2, 40, 2);
            // The transaction delegate must return a Task. Its value is not used.
            return Task.FromResult(0);
        });
        // Attached after seeding, so _requested holds only the requests the tests make.
        _navigation.PersonRequested += (_, id) => _requested.Add(id);
    }

    public async Task DisposeAsync()
    {
        // Dispose first so the database file is closed when its folder is deleted.
        await _session.Database!.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Resolves or creates the person for key, then upserts the profile's summary with total cM,
    /// largest segment and segment count. Returns the person's id.
    /// </summary>
    private static long Match(ImportWriter w, long profileId, string key, string name, double cm, double largest, long segs)
    {
        var id = w.ResolvePerson(2, key, new PersonInfo(name)).Id;
        w.UpsertMatchSummary(profileId, id, cm, largest, segs, "3C");
        return id;
    }

    /// <summary>
    /// Builds a new view model on each call over the shared session and navigation. Its exports go
    /// to matches.csv in the test folder.
    /// </summary>
    private MatchesViewModel Matches() => new(_session, _navigation, new SavePicker(Path.Combine(_dir, "matches.csv")), NullLogger<MatchesViewModel>.Instance);
    private PersonViewModel Person() => new(_session, _navigation, NullLogger<PersonViewModel>.Instance);

    [Fact]
    public async Task MatchList_filters_sorts_and_pages()
    {
        // Activation loads the first page with the default sort: 200, then 100, then 50 cM.
        var vm = Matches();
        await vm.ActivateAsync();
        // Largest shared DNA first.
        Assert.Equal(["Cara Smith", "Ann Smith", "Bob Jones"], vm.Rows.Select(r => r.Name));
        Assert.Equal(3, vm.TotalCount);

        await vm.SortByAsync(MatchSortColumn.Name);
        Assert.Equal(["Ann Smith", "Bob Jones", "Cara Smith"], vm.Rows.Select(r => r.Name));
        // Sorting again on the same column reverses it, so the last name alphabetically comes
        // first.
        await vm.SortByAsync(MatchSortColumn.Name);
        Assert.Equal("Cara Smith", vm.Rows[0].Name);

        // The filter ignores case: the lowercase text still keeps both rows whose names end in
        // Smith.
        vm.FilterText = "smith";
        await vm.ApplyFilterCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.TotalCount);
        Assert.All(vm.Rows, r => Assert.EndsWith("Smith", r.Name));

        // Adds PageSize more rows that match the filter, making PageSize + 2 in all, which is more
        // than one page.
        await _session.Database!.WriteInTransactionAsync((conn, tx) =>
        {
            using var w = new ImportWriter(conn, tx);
            for (var i = 0; i < MatchesViewModel.PageSize; i++)
                Match(w, _session.ActiveProfile!.Id, $"f{i}", $"Filler Smith {i}", 10, 10, 1);
            return Task.FromResult(0);
        });
        // Rows holds one page, while TotalCount counts every row the filter matches.
        await vm.ApplyFilterCommand.ExecuteAsync(null);
        Assert.Equal(MatchesViewModel.PageSize, vm.Rows.Count);
        Assert.Equal(MatchesViewModel.PageSize + 2, vm.TotalCount);
    }

    [Fact]
    public async Task AddPerson_creates_a_row_and_opens_it()
    {
        var vm = Matches();
        // AddPerson takes the new person's name from FilterText, so filtering on that same text
        // then finds only the new row.
        vm.FilterText = "Dora New";
        await vm.AddPersonCommand.ExecuteAsync(null);
        await vm.ApplyFilterCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.Rows);
        Assert.Equal("Dora New", row.Name);
        // Creating the person also requested it once on navigation, with its new id.
        Assert.Equal([row.RelativeId], _requested);
    }

    [Fact]
    public async Task ExportCsv_writes_the_rows_shown()
    {
        var vm = Matches();
        vm.FilterText = "Smith";
        await vm.ApplyFilterCommand.ExecuteAsync(null);
        // Exports the filtered rows in the current order, highest cM first.
        await vm.ExportCsvCommand.ExecuteAsync(null);

        var lines = await File.ReadAllLinesAsync(Path.Combine(_dir, "matches.csv"));
        // A header line plus the two filtered rows.
        Assert.Equal(3, lines.Length);
        // Text fields are quoted and numbers are not: cM 200, largest 60, 9 segments, then the
        // group text.
        Assert.StartsWith("\"Cara Smith\",200,60,9,\"3C\"", lines[1]);
        Assert.StartsWith("\"Ann Smith\"", lines[2]);
    }

    [Fact]
    public async Task Opening_a_match_fills_Person_and_notes_links_delete()
    {
        var matches = Matches();
        await matches.ActivateAsync();
        // Selecting a row requests that person. It is the only request made so far.
        matches.SelectedRow = matches.Rows.Single(r => r.Name == "Ann Smith");
        Assert.Equal([_ann], _requested);

        var person = Person();
        await person.ShowPersonAsync(_ann);
        person.NoteText = "Met at reunion";
        await person.AddNoteCommand.ExecuteAsync(null);
        person.LinkUrl = "https://example.org/ann";
        await person.AddLinkCommand.ExecuteAsync(null);

        Assert.Equal("Ann Smith", person.DisplayName);
        Assert.Equal([1, 7], person.Segments.Select(s => s.Chr));
        var icw = Assert.Single(person.Icws);
        Assert.Equal("Cara Smith", icw.Name);
        Assert.Equal("Met at reunion", Assert.Single(person.Notes).Text);
        Assert.Equal("https://example.org/ann", Assert.Single(person.Links).Url);

        // Opening an ICW requests the other person, added last to _requested.
        icw.Open();
        Assert.Equal(_cara, _requested[^1]);

        await person.DeleteNoteCommand.ExecuteAsync(person.Notes[0]);
        await person.DeleteLinkCommand.ExecuteAsync(person.Links[0]);
        // Reloading from the database shows the deletes were stored, not only removed from the
        // lists.
        await person.ShowPersonAsync(_ann);
        Assert.Empty(person.Notes);
        Assert.Empty(person.Links);
    }

    [Fact]
    public async Task Using_a_tree_group_sets_the_family_group()
    {
        // One tree row for _ann carrying a group name, which Person offers in TreeGroups.
        await _session.Database!.WriteAsync(conn => conn.ExecuteAsync(
            "INSERT INTO Ahnentafels (RelativeId, Seq, Name, GroupName) VALUES (@id, 2, 'John Smith', 'Smith-Jones')",
            new { id = _ann }));
        var person = Person();
        await person.ShowPersonAsync(_ann);
        Assert.Equal(["Smith-Jones"], person.TreeGroups);

        // The command takes the group name as its parameter.
        await person.UseTreeGroupCommand.ExecuteAsync("Smith-Jones");

        Assert.Equal("Smith-Jones", person.FamilyGroup);
        // Reading the match row again shows the group was saved, not only set on the view model.
        var row = await _session.MatchList.GetRowAsync(_session.ActiveProfile!.Id, _ann);
        Assert.Equal("Smith-Jones", row!.FamilyGroup);
    }

    /// <summary>Answers every save dialog with one file.</summary>
    private sealed class SavePicker(string path) : IFilePickerService
    {
        /// <summary>
        /// Only the save dialog is used. The other pickers return null.
        /// </summary>
        public Task<string?> PickDatabaseToOpenAsync() => Task.FromResult<string?>(null);
        public Task<string?> PickDatabaseToCreateAsync() => Task.FromResult<string?>(null);
        public Task<string?> PickFileAsync(string title, string typeLabel, IReadOnlyList<string> patterns) => Task.FromResult<string?>(null);
        public Task<string?> PickFileToSaveAsync(string title, string suggestedName, string extension) => Task.FromResult<string?>(path);
    }
}
