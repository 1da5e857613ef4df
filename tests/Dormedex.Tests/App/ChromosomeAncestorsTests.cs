/*
 * Tests the chromosome browser and ancestors view models on a small database. It has one profile
 * and two matches: Ann, with one chr 1 segment and a five-entry tree, and Bob, with a chr 1
 * segment that overlaps Ann's plus one on chr 2. The browser tests check bar stacking and colours
 * by side and group, that each painter command's change reads back from the segments, and that a
 * person requested through navigation scopes the browser until ClearScope. The ancestors test
 * checks Ann's tree split into generations, with side codes and positions.
 */
using System.Collections.Specialized;
using Avalonia.Media;
using Dapper;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Dormedex.Core;
using Dormedex.Core.Model;
using Dormedex.Data.Painter;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Tests.App;

public sealed class ChromosomeAncestorsTests : IAsyncLifetime
{
    /// <summary>
    /// A unique temp path for each test instance; DisposeAsync deletes the file once the database
    /// is disposed.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"chromo-{Guid.NewGuid():N}.dormedex");
    private readonly DatabaseSession _session = new(new SystemClock(), NullLogger<DatabaseSession>.Instance);
    private readonly NavigationService _navigation = new();

    public async Task InitializeAsync()
    {
        await _session.CreateNewAsync(_path);
        // One kit, two matches: A (10) on chr 1, B (11) on chr 1 overlapping A and on chr 2.
        await _session.Database!.WriteAsync(conn => conn.ExecuteAsync("""
            INSERT INTO Profiles (Id, Name) VALUES (1, 'Kit');
            INSERT INTO Relatives (Id, PersonGuid, RelativeName) VALUES (10, 'guid-a', 'Ann'), (11, 'guid-b', 'Bob');
            INSERT INTO Matches (Id, RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs) VALUES
              (100, 10, 10, 3, 1, 10000000, 60000000, 50), (101, 11, 11, 3, 1, 40000000, 90000000, 45),
              (102, 11, 11, 3, 2, 5000000, 20000000, 12);
            INSERT INTO ProfileToMatches (Id, ProfileId, RelativeId, MatchId, Side, GroupName, isConfirmed, isHidden) VALUES
              (1, 1, 10, 100, 'P', 'G1', 0, 0), (2, 1, 11, 101, 'M', 'G2', 0, 0), (3, 1, 11, 102, NULL, NULL, 0, 0);
            INSERT INTO Ahnentafels (RelativeId, Seq, Name, Surname, BirthYear) VALUES
              (10, 1, 'Ann Ash', 'Ash', 1950), (10, 2, 'Carl Ash', 'Ash', 1920), (10, 3, 'Dora Birch', 'Birch', 1922),
              (10, 5, 'Emil Birch', 'Birch', 1890), (10, 6, 'Fay Cole', 'Cole', 1895);
            """));
        // G1's colour is stored before activation, and Ann's bar is expected to show it as its
        // outline.
        await _session.Reference.SetGroupColorAsync("G1", "#112233");
        // The active profile is built in memory with the seeded Id 1 and name, not read back from
        // Profiles.
        _session.ActiveProfile = new DormedexProfile(1, "Kit", null, null, null, null, false);
    }

    public async Task DisposeAsync()
    {
        await _session.Database!.DisposeAsync();
        File.Delete(_path);
    }

    private ChromosomeBrowserViewModel Browser() => new(_session, _navigation, NullLogger<ChromosomeBrowserViewModel>.Instance);

    [Fact]
    public async Task PaintsTwoMatchesSegmentsBySideAndGroupColour()
    {
        var vm = Browser();
        await vm.ActivateAsync();

        Assert.Equal(23, vm.Chromosomes.Count);
        var chr1 = vm.Chromosomes[0].Bars;
        Assert.Equal(2, chr1.Count);
        // The overlapping segments stack in two rows; A is paternal with G1's colour as outline.
        Assert.Equal(new[] { 0, ChromosomeBrowserViewModel.RowHeight }, chr1.Select(b => b.Top));
        // Side 'P' is filled SteelBlue and side 'M' IndianRed.
        Assert.Equal(Colors.SteelBlue, ((ISolidColorBrush)chr1[0].Fill).Color);
        Assert.Equal(Color.Parse("#112233"), ((ISolidColorBrush)chr1[0].Stroke).Color);
        Assert.Equal(Colors.IndianRed, ((ISolidColorBrush)chr1[1].Fill).Color);
        Assert.True(chr1[1].Left > chr1[0].Left && chr1[0].Width > 0);
        Assert.Single(vm.Chromosomes[1].Bars);
        // Bob's chr 2 link has no group, so only G1 and G2 are listed.
        Assert.Equal(["G1", "G2"], vm.Groups);
    }

    [Fact]
    public async Task EachPainterWriteIsReadBack()
    {
        var vm = Browser();
        // As the bound ComboBox does, a reset of the list clears the chosen group.
        vm.Groups.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) vm.SelectedGroup = null; };
        await vm.ActivateAsync();
        PainterSegment Seg(long linkId) => vm.Segments.Single(s => s.LinkId == linkId);

        // LinkId is ProfileToMatches.Id. Link 3 is Bob's chr 2 segment, which starts with no side.
        vm.SelectedSegment = Seg(3);
        await vm.SetSegmentSideCommand.ExecuteAsync("B");
        Assert.Equal(PainterSide.Both, Seg(3).Side);

        vm.SelectedSegment = Seg(3);
        vm.TargetGroup = "G1";
        await vm.MoveToGroupCommand.ExecuteAsync(null);
        Assert.Equal("G1", Seg(3).GroupName);

        vm.SelectedGroup = "G1";
        await vm.SetGroupSideCommand.ExecuteAsync("M");
        Assert.All(vm.Segments.Where(s => s.GroupName == "G1"), s => Assert.Equal(PainterSide.Maternal, s.Side));
        // The Groups reset handler would clear SelectedGroup, so this assertion requires the
        // choice to survive the command.
        Assert.Equal("G1", vm.SelectedGroup);

        vm.SelectedGroup = "G2";
        vm.TargetGroup = "G1";
        // Merging G2 into G1 leaves every segment in G1, including link 3, which was moved
        // earlier.
        await vm.MergeGroupsCommand.ExecuteAsync(null);
        Assert.All(vm.Segments, s => Assert.Equal("G1", s.GroupName));
    }

    [Fact]
    public async Task WorkingMatchScopesTheBrowserUntilClearScope()
    {
        var vm = Browser();
        // Bob (11) is requested before activation, so the browser lists only his two segments.
        _navigation.RequestPerson(11);
        await vm.ActivateAsync();
        Assert.All(vm.Segments, s => Assert.Equal(11, s.RelativeId));
        Assert.Equal(2, vm.Segments.Count);

        vm.ClearScope();
        await vm.ActivateAsync();
        Assert.Equal(3, vm.Segments.Count);
    }

    [Fact]
    public async Task AncestorsShowsOneOwnersTreeByGenerationAndClears()
    {
        var vm = new AncestorsViewModel(_session, _navigation, NullLogger<AncestorsViewModel>.Instance);
        await vm.ActivateAsync();
        var owner = Assert.Single(vm.Owners);
        // Ann is the only relative with Ahnentafel rows, and EntryCount counts all five of them.
        Assert.Equal((10L, "Ann", 5L), (owner.RelativeId, owner.Name, owner.EntryCount));

        await vm.ShowOwnerAsync(10, "Ann");
        Assert.True(vm.HasOwner);
        // Seq 1, seqs 2–3 and seqs 5–6 fall in generations 1, 2 and 3, since each generation spans
        // seqs 2^(g-1) to 2^g - 1.
        Assert.Equal([1, 2, 3], vm.Generations.Select(g => g.Number));
        Assert.Equal([2L, 3L], vm.Generations[1].Ancestors.Select(a => a.Entry.Seq));
        // No death year is seeded, so the date range ends with an open dash.
        Assert.Equal("2. Carl Ash (1920–)", vm.Generations[1].Ancestors[0].Display);
        // Seq 5 is the father's mother's line (paternal), seq 6 the mother's father (maternal).
        Assert.Equal(["P", "M"], vm.Generations[2].Ancestors.Select(a => a.SideCode));
        // Position is the seq minus the generation's first seq, which is 4: seq 5 gives 1 and seq
        // 6 gives 2.
        Assert.Equal([1L, 2L], vm.Generations[2].Ancestors.Select(a => a.Position));

        vm.ClearOwner();
        Assert.False(vm.HasOwner);
        Assert.Empty(vm.Generations);
    }
}
