/*
 * Drives the Analysis view model's commands against a database seeded in InitializeAsync and
 * checks the groups, labels, matrices and status text they produce. The commands covered are
 * triangulation, the ICW matrix, WIC clustering, the CMA matrix, surnames, MRCA groups, segment
 * groups and compare. xUnit makes a new instance for each test, so every test gets its own folder,
 * session and view model, and DisposeAsync deletes them afterwards. The MRCA, segment and compare
 * tests call RecomputeFamilyGroupsAsync first, and one test checks the status shown before that
 * call. The last test renders the view in a headless Avalonia window to read the heatmap's hover
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dapper;
using Dormedex.App.Controls;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Dormedex.App.Views;
using Dormedex.Core;
using Dormedex.Core.Reference;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Tests.App;

/// <summary>
/// The Analysis workspace through its view model, on a database made here: an owner and six
/// matches. Ann, Bob and Cy (2, 3, 4) overlap on chr 5, are ICW with each other and descend from
/// John Smith and Mary Jones; Dee and Eve (5, 6) overlap on chr 7, are ICW and descend from Tom
/// White and Ann Black; Fay (7) stands alone on chr 9.
/// </summary>
public sealed class AnalysisTests : IAsyncLifetime
{
    /// <summary>
    /// A new folder for each test instance. DisposeAsync deletes it recursively, which removes the
    /// database file and anything written beside it.
    /// </summary>
    private readonly string _dir = TestDb.NewFolder();
    private readonly DatabaseSession _session = new(new SystemClock(), NullLogger<DatabaseSession>.Instance);
    /// <summary>
    /// The view model gets this same navigation service, so a test can subscribe to PersonRequested
    /// and see which relative a group asked to open.
    /// </summary>
    private readonly NavigationService _navigation = new();
    private AnalysisViewModel _vm = null!;

    /// <summary>
    /// The seed rows go in first, then the active profile is set, and the view model is created
    /// last on the same session.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _session.CreateNewAsync(Path.Combine(_dir, "analysis.dormedex"));
        // DNAShared ranks the matches Ann 120, Dee 110, Bob 100, Eve 90, Cy 80 and Fay 70, so
        // WicMinCm 85 keeps only the first four. All three chr 5 segments cover
        // 15,000,000–38,000,000, and both chr 7 segments cover 52,000,000–68,000,000. Fay has no
        // side, no family group and no ICW row.
        await _session.Database!.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (Id, RelativeName) VALUES (1,'Owner'),(2,'Ann'),(3,'Bob'),(4,'Cy'),(5,'Dee'),(6,'Eve'),(7,'Fay');
            INSERT INTO Profiles (Id, Name, RelativeId) VALUES (1,'Me',1);
            INSERT INTO ProfileToRelative (ProfileId, RelativeId, DNAShared, Segments, Side, FamilyGroup) VALUES
              (1,2,120,1,'Paternal','SMITH-JONES'),(1,5,110,1,'Maternal','WHITE-BLACK'),(1,3,100,1,'Paternal','SMITH-JONES'),
              (1,6,90,1,'Maternal','WHITE-BLACK'),(1,4,80,1,'Paternal','SMITH-JONES'),(1,7,70,1,NULL,NULL);
            INSERT INTO Matches (RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs) VALUES
              (1,2,1,5,10000000,40000000,30,3000),(1,3,1,5,12000000,38000000,28,3000),(1,4,1,5,15000000,45000000,25,3000),
              (1,5,1,7,50000000,70000000,20,2000),(1,6,1,7,52000000,68000000,18,2000),(1,7,1,9,5000000,20000000,15,1500);
            INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs) VALUES (2,3,1,40),(2,4,1,35),(3,4,1,30),(5,6,1,25);
            """));
        // Each tree: Seq 2 the father, Seq 4/5 his parents; the owner also has the mother's side.
        foreach (var (id, father, gf, gm) in new[]
                 {
                     (1L, "BROWN", "SMITH", "JONES"), (2L, "BROWN", "SMITH", "JONES"), (3L, "BROWN", "SMITH", "JONES"),
                     (4L, "BROWN", "SMITH", "JONES"), (5L, "GREEN", "WHITE", "BLACK"), (6L, "GREEN", "WHITE", "BLACK"),
                 })
        {
            // Each tree is a separate write with Dapper parameters. The CASE takes the
            // grandparents' names from their surnames: SMITH/JONES trees get John Smith and Mary
            // Jones, and the others get Tom White and Ann Black. Only the seq 2 fathers carry an
            // EventSummary.
            await _session.Database.WriteAsync(c => c.ExecuteAsync("""
                INSERT INTO Ahnentafels (RelativeId, Seq, Surname, StdSurname, Name, BirthYear, EventSummary) VALUES
                  (@id, 2, @father, @father, 'Joe ' || @father, 1900, 'b. 1900'),
                  (@id, 4, @gf, @gf, CASE @gf WHEN 'SMITH' THEN 'John Smith' ELSE 'Tom White' END, 1870, NULL),
                  (@id, 5, @gm, @gm, CASE @gm WHEN 'JONES' THEN 'Mary Jones' ELSE 'Ann Black' END, 1872, NULL)
                """, new { id, father, gf, gm }));
        }
        // This adds the owner's mother (seq 3) and her parents (seq 6 and 7). The owner's tree
        // then shares WHITE/BLACK ancestors with Dee and Eve, as well as SMITH/JONES with Ann, Bob
        // and Cy.
        await _session.Database.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Ahnentafels (RelativeId, Seq, Surname, StdSurname, Name) VALUES
              (1,3,'GREEN','GREEN','Sue Green'),(1,6,'WHITE','WHITE','Tom White'),(1,7,'BLACK','BLACK','Ann Black')
            """));
        // The tests below expect the first profile returned to be profile 1, 'Me', with the seeded
        // matches.
        _session.ActiveProfile = (await _session.Profiles.GetAllAsync())[0];
        // The CMA view model is built on the same session; the CMA test reaches it through
        // _vm.Cma.
        _vm = new AnalysisViewModel(_session, _navigation, NullLogger<AnalysisViewModel>.Instance,
            new CmaAnalysisViewModel(_session, NullLogger.Instance));
    }

    public async Task DisposeAsync()
    {
        // The database is disposed before its folder is deleted, so the file is closed when the
        // folder goes.
        await _session.Database!.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Triangulation_finds_the_overlapping_icw_trio_and_opens_its_first_member()
    {
        // Ann, Bob and Cy have overlapping chr 5 segments and are all ICW with each other. Dee and
        // Eve also overlap and are ICW, but the test expects no group for that pair.
        await _vm.RunTriangulationCommand.ExecuteAsync(null);

        var group = Assert.Single(_vm.TriangulatedGroups);
        Assert.Equal(("5", 3, "Ann, Bob, Cy"), (group.Chromosome, group.Size, group.Members));
        // The handler is attached after the run, so it only sees OpenFirstMember. The first member
        // is Ann, relative 2.
        long opened = 0;
        _navigation.PersonRequested += (_, id) => opened = id;
        group.OpenFirstMember();
        Assert.Equal(2, opened);
    }

    [Fact]
    public async Task Icw_matrix_puts_linked_matches_together()
    {
        await _vm.BuildMatrixCommand.ExecuteAsync(null);

        // Each label starts with the name, and the split drops the rest at the first space. The
        // expected order keeps the ICW-linked Ann, Bob, Cy together, then Dee and Eve, then Fay.
        Assert.Equal(["Ann", "Bob", "Cy", "Dee", "Eve", "Fay"], _vm.IcwMatrix!.Labels.Select(l => l.Split(' ')[0]));
        // Cell [0, 2] is Ann–Cy, which are ICW-linked, so it holds 1. Cell [2, 3] is Cy–Dee, which
        // have no link, so it holds 0.
        Assert.Equal(1, _vm.IcwMatrix.Matrix[0, 2]);
        Assert.Equal(0, _vm.IcwMatrix.Matrix[2, 3]);
    }

    [Fact]
    public async Task Wic_run_gives_the_clusters_and_the_shared_ancestor_pairs()
    {
        var pairs = new List<(string, string)>();
        bool completed = false;
        // The handler adds under a lock on the list so that concurrent raises cannot interleave.
        // The pairs are sorted before the comparison, so their arrival order does not matter.
        _vm.AncestorPairsReady += p => { lock (pairs) pairs.AddRange(p); };
        _vm.AncestorsCompleted += () => completed = true;

        await _vm.RunWicCommand.ExecuteAsync(null);

        Assert.Equal(["Ann, Bob, Cy", "Dee, Eve"], _vm.WicClusters.Select(c => c.Members));
        Assert.True(completed);
        Assert.Equal([("2", "3"), ("2", "4"), ("3", "4"), ("5", "6")], pairs.Order());
        // Fay (7) has no ICW link and is absent from the heatmap ids.
        Assert.Equal(["2", "3", "4", "5", "6"], _vm.WicHeatmap!.Ids);

        // The cM range picks the matches (Ann, Dee, Bob, Eve); their weaker ICW links still count.
        _vm.WicMinCm = 85;
        await _vm.RunWicCommand.ExecuteAsync(null);
        // With a minimum of 85, Cy (80) and Fay (70) drop out. The Ann–Bob (40) and Dee–Eve (25)
        // links still join the remaining four into two pairs.
        Assert.Equal(["Ann, Bob", "Dee, Eve"], _vm.WicClusters.Select(c => c.Members).Order());
    }

    [Fact]
    public async Task Cma_run_clusters_the_chromosome_with_most_segments()
    {
        await _vm.Cma.RunCommand.ExecuteAsync(null);

        var matrix = _vm.Cma.Matrix!;
        // Chromosome 5 has three segments, the most of any, so the matrix has three labels.
        Assert.Equal(3, matrix.Labels.Count);
        // Every diagonal cell must equal the first one and be positive; the off-diagonal cells are
        // not checked.
        Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(matrix.Matrix[0, 0], matrix.Matrix[i, i]));
        Assert.True(matrix.Matrix[0, 0] > 0);
    }

    [Fact]
    public async Task Studies_of_an_empty_profile_say_so_and_groups_wait_for_the_recompute()
    {
        await _vm.LoadMrcaGroupsCommand.ExecuteAsync(null);
        // No recompute has run yet, so loading MRCA groups gives a status that points to the
        // recompute, even though ProfileToRelative already holds FamilyGroup values.
        Assert.Contains("Recompute family groups", _vm.Status);

        // Profile 2 has no relative and no matches. Switching ActiveProfile is enough for the
        // commands that follow to read it.
        await _session.Database!.WriteAsync(c => c.ExecuteAsync("INSERT INTO Profiles (Id, Name) VALUES (2,'Empty')"));
        _session.ActiveProfile = (await _session.Profiles.GetAllAsync()).Single(p => p.Id == 2);
        await _vm.BuildMatrixCommand.ExecuteAsync(null);
        Assert.Equal("This profile has no matches.", _vm.Status);
        await _vm.RunWicCommand.ExecuteAsync(null);
        Assert.Equal("No matches in this cM range.", _vm.Status);
        await _vm.RunSegmentsCommand.ExecuteAsync(null);
        Assert.Equal("No segments for this profile and chromosome.", _vm.Status);
    }

    [Fact]
    public async Task Surnames_count_the_matches_and_list_the_ancestors_of_one()
    {
        await _vm.LoadSurnamesCommand.ExecuteAsync(null);
        // SMITH is the grandfather's surname in trees 1–4. A count of 3 leaves out the owner's
        // tree, relative 1.
        Assert.Equal(3, _vm.Surnames.Single(s => s.StdSurname == "SMITH").RelativeCount);

        _vm.SelectedSurname = _vm.Surnames.Single(s => s.StdSurname == "WHITE");
        // Setting SelectedSurname starts the ancestor load without awaiting it, so the test polls.
        // Tom White is at seq 4 for Dee and Eve and at seq 6 for the owner, and two rows are
        // expected.
        await ShellHarness.EventuallyAsync(() => _vm.SurnameAncestors.Count == 2);
        Assert.All(_vm.SurnameAncestors, a => Assert.Equal("Tom White", a.AncestorName));
    }

    [Fact]
    public async Task Mrca_groups_load_members_on_expand_and_save_and_clear_a_colour()
    {
        await _session.Maintenance.RecomputeFamilyGroupsAsync(1);
        await _vm.LoadMrcaGroupsCommand.ExecuteAsync(null);

        Assert.Equal(["SMITH-JONES", "WHITE-BLACK"], _vm.MrcaGroups.Select(g => g.GroupName));
        var smith = _vm.MrcaGroups[0];
        // Expanding the node starts the member load, which the test then polls for.
        smith.IsExpanded = true;
        await ShellHarness.EventuallyAsync(() => smith.Members.Count == 3);
        Assert.Equal(["Ann", "Bob", "Cy"], smith.Members.Select(m => m.Name));

        smith.ColorHex = "#123456";
        await EventuallyAsync(async () => (await GroupColorAsync("SMITH-JONES")) == "#123456");
        smith.ColorHex = null;
        // Once the colour is cleared, the stored value must read back as the palette's colour for
        // that group name.
        await EventuallyAsync(async () => (await GroupColorAsync("SMITH-JONES")) == GroupColorPalette.ColorFor("SMITH-JONES"));
    }

    [Fact]
    public async Task Segments_group_by_family_group_without_the_false_positive_region()
    {
        await _session.Maintenance.RecomputeFamilyGroupsAsync(1);
        // The false-positive region is on chr 9, where only Fay's segment lies. The expected
        // groups hold just the SMITH-JONES and WHITE-BLACK segments, and each group's OwnerLine
        // matches the Side seeded for its matches.
        await _session.FalsePositive.AddAsync(1, 9, 0, 30);

        await _vm.RunSegmentsCommand.ExecuteAsync(null);

        Assert.Equal([("SMITH-JONES", 3, "Paternal"), ("WHITE-BLACK", 2, "Maternal")],
            _vm.SegmentGroups.Select(g => (g.DisplayName, g.Count, g.OwnerLine)));
    }

    [Fact]
    public async Task Compare_shows_two_groups_side_by_side()
    {
        await _session.Maintenance.RecomputeFamilyGroupsAsync(1);
        await _vm.LoadMrcaGroupsCommand.ExecuteAsync(null);

        // Each tuple is the group name, the ancestor count, the timeline entry count and the
        // segment count. Each group gets one segment per member match.
        await _vm.Compare.ShowGroupsAsync(_vm.MrcaGroupRows.ToList());

        // The timeline lists each ancestor's events once: the fathers share name and events.
        Assert.Equal([("SMITH-JONES", 3, 1, 3), ("WHITE-BLACK", 2, 1, 2)],
            _vm.Compare.Groups.Select(g => (g.GroupName, g.Ancestors.Count, g.Timeline.Count, g.Segments.Count)));
    }

    [AvaloniaFact]
    public async Task Analysis_view_shows_a_wic_run_and_describes_the_hovered_heatmap_cell()
    {
        var view = new AnalysisView { DataContext = _vm };
        var window = new Window { Content = view, Width = 1200, Height = 800 };
        window.Show();
        // Tab index 2 shows the heatmap. RunJobs then drains the queued UI work, so the heatmap is
        // laid out before the mouse moves.
        view.FindDescendantOfType<TabControl>()!.SelectedIndex = 2;
        await _vm.RunWicCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var heatmap = view.FindControl<Heatmap>("Heatmap")!;
        // The point is given in heatmap coordinates and translated into window coordinates for
        // MouseMove. The expected text shows that it lands on the Ann × Bob cell.
        window.MouseMove(heatmap.TranslatePoint(new Point(9, 3), window)!.Value);

        Assert.StartsWith("Ann × Bob: 40 cM ICW · shared ancestors: ", _vm.CellInfo);
        // John Smith is the seq 4 ancestor in both Ann's and Bob's trees.
        Assert.Contains("John Smith", _vm.CellInfo);
        window.Close();
    }

    /// <summary>
    /// This reads the stored colour through the analysis service rather than the view model, so it
    /// sees what was actually saved.
    /// </summary>
    private async Task<string?> GroupColorAsync(string group) =>
        (await _session.Analysis.GetMrcaGroupsAsync(1)).Single(g => g.GroupName == group).ColorHex;

    /// <summary>Waits for a colour save the group node starts without awaiting it.</summary>
    private static async Task EventuallyAsync(Func<Task<bool>> done)
    {
        // Polls up to 100 times, 20 ms apart (about two seconds), then asserts once more so that a
        // timeout fails the test.
        for (int i = 0; i < 100 && !await done(); i++) await Task.Delay(20);
        Assert.True(await done());
    }
}
