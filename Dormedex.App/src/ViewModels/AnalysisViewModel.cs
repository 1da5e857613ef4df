using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Controls;
using Dormedex.App.Services;
using Dormedex.Core.Analysis;
using Dormedex.Core.Analysis.Wic;
using Dormedex.Core.Data;
using Dormedex.Core.Dna;
using Dormedex.Core.Import;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Analysis workspace: Triangulation, ICW, WIC clusters, Surnames, MRCA, Segments, Group
/// Compare and CMA, each over the open database's analysis repository.
/// </summary>
public sealed partial class AnalysisViewModel : WorkspaceViewModel
{
    private const int SegmentLimit = 200_000;
    private const int IcwPairLimit = 1_000_000;
    private const int IcwTopN = 150;
    private const int SegmentRowLimit = 5_000;
    private const string NoGroups = "No family groups yet — run “Recompute family groups” in Settings first.";

    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<AnalysisViewModel> _log;
    private WicClusterResult? _wic;

    public AnalysisViewModel(DatabaseSession session, NavigationService navigation, ILogger<AnalysisViewModel> log,
        CmaAnalysisViewModel cma)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
        Cma = cma;
        Compare = new GroupCompareViewModel(session);
        ChromosomeChoices = new[] { new ChromosomeChoice("All chromosomes", 0) }
            .Concat(Chromosome.DisplayOrder.Select(c => new ChromosomeChoice($"Chr {Chromosome.Label(c)}", c)))
            .ToList();
        _selectedChromosome = ChromosomeChoices[0];
    }

    public override string Title => "Analysis";

    public CmaAnalysisViewModel Cma { get; }
    public GroupCompareViewModel Compare { get; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    /// <summary>Raised (possibly off the UI thread) with match-id pairs that share an ancestor.</summary>
    public event Action<List<(string M1, string M2)>>? AncestorPairsReady;

    /// <summary>Raised once the ancestor overlay of a WIC run is complete.</summary>
    public event Action? AncestorsCompleted;

    public override async Task ActivateAsync()
    {
        if (!_session.IsOpen || _session.ActiveProfile is null) return;
        try
        {
            var sources = await _session.Analysis.GetWicSourcesAsync(_session.ActiveProfile.Id);
            WicSources.Clear();
            WicSources.Add(new WicSourceItem(null, 0));
            foreach (var (code, count) in sources) WicSources.Add(new WicSourceItem(code, count));
        }
        catch (Exception ex) { _log.LogError(ex, "Loading the WIC sources failed"); }
    }

    /// <summary>Runs one study: guards for an open database and profile, shows progress, logs failures.</summary>
    private async Task RunStudyAsync(string name, Func<long, Task> study)
    {
        if (!_session.IsOpen || _session.ActiveProfile is null)
        {
            Status = "Open a database and choose a profile first.";
            return;
        }
        IsBusy = true;
        Status = $"{name}…";
        try
        {
            await study(_session.ActiveProfile.Id);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Study} failed", name);
            Status = $"{name} failed — see log.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // — Triangulation —

    public ObservableCollection<TriangulatedGroupViewModel> TriangulatedGroups { get; } = new();

    [RelayCommand]
    private Task RunTriangulationAsync() => RunStudyAsync("Triangulation", async _ =>
    {
        TriangulatedGroups.Clear();
        var segments = await _session.Analysis.GetMatchSegmentsAsync(SegmentLimit);
        if (segments.Count == 0)
        {
            Status = "No segments to triangulate — import matches with segment data first.";
            return;
        }
        var icw = await _session.Analysis.GetIcwPairsAsync(IcwPairLimit);
        var groups = await Task.Run(() => Triangulation.FindGroups(segments, icw));
        var names = await _session.Analysis.GetNamesAsync(groups.SelectMany(g => g.MemberIds).Distinct().ToList());
        foreach (var g in groups) TriangulatedGroups.Add(new TriangulatedGroupViewModel(g, names, _navigation));
        Status = $"{groups.Count:N0} triangulation group(s) from {segments.Count:N0} segments.";
    });

    // — ICW —

    [ObservableProperty] private CmaMatrixData? _icwMatrix;

    [RelayCommand]
    private Task BuildMatrixAsync() => RunStudyAsync("ICW matrix", async profileId =>
    {
        IcwMatrix = null;
        var input = await _session.Analysis.GetIcwMatrixInputAsync(profileId, IcwTopN);
        if (input.Members.Count == 0)
        {
            Status = "This profile has no matches.";
            return;
        }
        var order = IcwClustering.Order(input.Members.Select(m => m.RelativeId).ToList(), input.Pairs);
        var byId = input.Members.ToDictionary(m => m.RelativeId);
        int n = order.Count;
        var matrix = new int[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                matrix[i, j] = i == j || IcwClustering.AreIcw(order[i], order[j], input.Pairs) ? 1 : 0;
        IcwMatrix = new CmaMatrixData(order.Select(id => $"{byId[id].Name}  ·  {byId[id].SharedCm:N0} cM").ToList(), matrix);
        Status = $"ICW matrix of {n:N0} matches, {input.Pairs.Count:N0} ICW links.";
    });

    // — WIC clusters —

    public ObservableCollection<WicSourceItem> WicSources { get; } = new();
    [ObservableProperty] private WicSourceItem? _selectedWicSource;
    [ObservableProperty] private double _wicMinCm = 20;
    [ObservableProperty] private double _wicMaxCm = 400;
    [ObservableProperty] private int _wicTopN = 300;
    [ObservableProperty] private HeatmapData? _wicHeatmap;
    [ObservableProperty] private string _cellInfo = "";
    public ObservableCollection<WicClusterRow> WicClusters { get; } = new();

    [RelayCommand]
    private Task RunWicAsync() => RunStudyAsync("WIC clustering", async profileId =>
    {
        _wic = null;
        WicHeatmap = null;
        WicClusters.Clear();
        CellInfo = "";
        int? source = SelectedWicSource?.Code;
        var matches = await _session.Analysis.GetWicMatchesAsync(profileId, WicMinCm, WicMaxCm, WicTopN, source);
        if (matches.Count == 0)
        {
            Status = "No matches in this cM range.";
            return;
        }
        var ids = matches.Keys.Select(long.Parse).ToList();
        var icw = await _session.Analysis.GetWicIcwAsync(ids, source);
        // Progress posts to the UI thread; the pipeline reports from worker threads.
        IProgress<string> progress = new Progress<string>(s => Status = s);
        var result = await WicPipeline.RunAsync(matches, icw, new WicOptions(), progress.Report);
        if (result.MatchCount == 0)
        {
            Status = "No ICW links among these matches — nothing to cluster.";
            return;
        }
        _wic = result;
        var leafIds = result.OrderedLeaves.Select(l => result.MatchesByIndex[l.Index].Match.TestGuid).ToList();
        int n = leafIds.Count;
        var values = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                values[i, j] = (double)result.IcwSharedCmLookup.GetValueOrDefault(PairKey(leafIds[i], leafIds[j]));
        WicHeatmap = new HeatmapData(leafIds, result.ClusterAssignments, values);
        for (int c = 0; c < result.PrimaryClusters.Count; c++)
        {
            var names = result.PrimaryClusters[c].GetOrderedLeafNodes().Select(l => result.MatchesByIndex[l.Index].Match.Name).ToList();
            WicClusters.Add(new WicClusterRow(c, names.Count, string.Join(", ", names)));
        }
        Status = $"{result.PrimaryClusters.Count:N0} cluster(s) among {n:N0} matches; loading ancestors…";

        var ancestors = await _session.Analysis.GetWicAncestorsAsync(ids);
        await WicPipeline.BuildAncestorOverlayAsync(result, ancestors, onNewOverlayPairs: pairs => AncestorPairsReady?.Invoke(pairs));
        AncestorsCompleted?.Invoke();
        Status = $"{result.PrimaryClusters.Count:N0} cluster(s) among {n:N0} matches; {result.AncestorOverlay.Count:N0} pair(s) share an ancestor.";
    });

    /// <summary>The match-id pairs of the last WIC run that share an ancestor, kept for a view made afterwards.</summary>
    public List<(string M1, string M2)> WicAncestorPairs => _wic?.AncestorOverlay.Keys.ToList() ?? new();

    /// <summary>The ordinal-ordered key the WIC lookups use for a pair of match ids.</summary>
    private static (string, string) PairKey(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

    /// <summary>Describes the heatmap cell under the pointer: the two matches, their ICW cM and shared ancestors.</summary>
    public void ShowCellInfo(HeatmapCellEventArgs e)
    {
        if (_wic is null) return;
        string Name(string id) => _wic.RawMatches.TryGetValue(id, out var m) ? m.Name ?? id : id;
        var key = PairKey(e.RowId, e.ColumnId);
        var text = $"{Name(e.RowId)} × {Name(e.ColumnId)}: {_wic.IcwSharedCmLookup.GetValueOrDefault(key):N0} cM ICW";
        if (_wic.AncestorOverlay.TryGetValue(key, out var ancestors))
        {
            text += " · shared ancestors: " + string.Join(", ", ancestors);
        }
        CellInfo = text;
    }

    // — Surnames —

    public ObservableCollection<SurnameCountRow> Surnames { get; } = new();
    public ObservableCollection<SurnameAncestorRow> SurnameAncestors { get; } = new();
    [ObservableProperty] private SurnameCountRow? _selectedSurname;

    [RelayCommand]
    private Task LoadSurnamesAsync() => RunStudyAsync("Surnames", async profileId =>
    {
        Surnames.Clear();
        SurnameAncestors.Clear();
        foreach (var row in await _session.Analysis.GetSurnameDistributionAsync(profileId)) Surnames.Add(row);
        Status = Surnames.Count == 0
            ? "No ancestor surnames yet — import trees and recompute family groups first."
            : $"{Surnames.Count:N0} surnames.";
    });

    partial void OnSelectedSurnameChanged(SurnameCountRow? value)
    {
        if (value is not null) _ = LoadSurnameAncestorsAsync(value.StdSurname);
    }

    private Task LoadSurnameAncestorsAsync(string surname) => RunStudyAsync("Surname ancestors", async profileId =>
    {
        SurnameAncestors.Clear();
        foreach (var row in await _session.Analysis.GetAncestorsBySurnameAsync(profileId, surname)) SurnameAncestors.Add(row);
        Status = $"{SurnameAncestors.Count:N0} ancestor(s) named {surname}.";
    });

    // — MRCA groups (their rows also feed Group Compare) —

    public ObservableCollection<MrcaGroupNodeViewModel> MrcaGroups { get; } = new();
    public ObservableCollection<MrcaGroupRow> MrcaGroupRows { get; } = new();

    [RelayCommand]
    private Task LoadMrcaGroupsAsync() => RunStudyAsync("MRCA groups", async profileId =>
    {
        MrcaGroups.Clear();
        MrcaGroupRows.Clear();
        foreach (var row in await _session.Analysis.GetMrcaGroupsAsync(profileId))
        {
            MrcaGroupRows.Add(row);
            MrcaGroups.Add(new MrcaGroupNodeViewModel(row,
                name => _session.Analysis.GetMrcaGroupMembersAsync(profileId, name),
                (name, hex) => _session.Reference.SetGroupColorAsync(name, hex)));
        }
        Status = MrcaGroups.Count == 0 ? NoGroups : $"{MrcaGroups.Count:N0} MRCA group(s).";
    });

    // — Segments —

    public IReadOnlyList<ChromosomeChoice> ChromosomeChoices { get; }
    [ObservableProperty] private ChromosomeChoice _selectedChromosome;
    public ObservableCollection<SegmentGroupViewModel> SegmentGroups { get; } = new();

    [RelayCommand]
    private Task RunSegmentsAsync() => RunStudyAsync("Segments", async profileId =>
    {
        SegmentGroups.Clear();
        var exclude = await _session.FalsePositive.GetRegionsBpAsync(profileId);
        int? chr = SelectedChromosome.Value == 0 ? null : SelectedChromosome.Value;
        var rows = await _session.Analysis.GetSegmentAnalysisAsync(profileId, chr, exclude, SegmentRowLimit);
        if (rows.Count == 0)
        {
            Status = "No segments for this profile and chromosome.";
            return;
        }
        var sides = await _session.Analysis.GetOwnerGroupSidesAsync(profileId);
        foreach (var g in rows.GroupBy(r => r.GroupName).OrderByDescending(g => g.Sum(r => r.Cm)))
        {
            string? side = g.Key is null ? null : sides.GetValueOrDefault(g.Key);
            SegmentGroups.Add(new SegmentGroupViewModel(g.Key, g.ToList(), side,
                (name, hex) => _session.Reference.SetGroupColorAsync(name, hex)));
        }
        Status = rows.All(r => string.IsNullOrEmpty(r.GroupName))
            ? $"{rows.Count:N0} segments. {NoGroups}"
            : $"{rows.Count:N0} segments in {SegmentGroups.Count:N0} group(s).";
    });
}

/// <summary>One WIC data source (vendor code) with its match count; a null code is all sources.</summary>
public sealed record WicSourceItem(int? Code, long Count)
{
    public string WicSourceName => Code is { } code ? $"{VendorSource.DisplayName(code)} ({Count:N0})" : "All sources";
}

/// <summary>One WIC primary cluster: its number, size and member names.</summary>
public sealed record WicClusterRow(int Cluster, int Matches, string Members);

/// <summary>One triangulation group as a grid row; double-tapping opens its first member.</summary>
public sealed class TriangulatedGroupViewModel(
    Triangulation.Group group, IReadOnlyDictionary<long, string> names, NavigationService navigation)
{
    public string Chromosome => Dormedex.Core.Dna.Chromosome.Label(group.Chr);
    public double StartMbp => group.Start / 1_000_000;
    public double EndMbp => group.End / 1_000_000;
    public int Size => group.Size;
    public string Members => string.Join(", ", group.MemberIds.Select(id => names.GetValueOrDefault(id) ?? $"#{id}"));

    public void OpenFirstMember() => navigation.RequestPerson(group.MemberIds[0]);
}

/// <summary>The segments of one family group (the Segments study's expanders).</summary>
public sealed partial class SegmentGroupViewModel : ObservableObject
{
    private readonly string? _groupName;
    private readonly Func<string, string?, Task> _setColor;

    public SegmentGroupViewModel(string? groupName, IReadOnlyList<SegmentAnalysisRow> segments, string? ownerLine,
        Func<string, string?, Task> setColor)
    {
        _groupName = groupName;
        _setColor = setColor;
        Segments = segments;
        OwnerLine = ownerLine;
        // Written to the field so the change handler does not save the stored colour again.
        _colorHex = segments[0].ColorHex;
    }

    public IReadOnlyList<SegmentAnalysisRow> Segments { get; }
    public string DisplayName => string.IsNullOrEmpty(_groupName) ? "(no family group)" : _groupName;
    public bool CanRecolor => !string.IsNullOrEmpty(_groupName);
    public int Count => Segments.Count;
    public double TotalCm => Segments.Sum(s => s.Cm);
    public string? OwnerLine { get; }
    public bool HasOwnerLine => !string.IsNullOrEmpty(OwnerLine);

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private string? _colorHex;

    partial void OnColorHexChanged(string? value)
    {
        if (CanRecolor) _ = _setColor(_groupName!, value);
    }
}

/// <summary>Group Compare: the chosen MRCA groups side by side.</summary>
public sealed partial class GroupCompareViewModel(DatabaseSession session) : ObservableObject
{
    public ObservableCollection<GroupCompareColumn> Groups { get; } = new();

    public async Task ShowGroupsAsync(List<MrcaGroupRow> groups)
    {
        if (!session.IsOpen || session.ActiveProfile is null) return;
        long profileId = session.ActiveProfile.Id;
        var columns = new List<GroupCompareColumn>();
        foreach (var g in groups)
        {
            columns.Add(new GroupCompareColumn(g.GroupName,
                await session.Analysis.GetGroupAncestorsAsync(profileId, g.GroupName),
                await session.Analysis.GetGroupTimelineAsync(profileId, g.GroupName),
                await session.Analysis.GetGroupSegmentsAsync(profileId, g.GroupName)));
        }
        Groups.Clear();
        foreach (var c in columns) Groups.Add(c);
    }
}

/// <summary>One group's column in Group Compare.</summary>
public sealed record GroupCompareColumn(
    string GroupName,
    IReadOnlyList<GroupCompareRow> Ancestors,
    IReadOnlyList<GroupEventRow> Timeline,
    IReadOnlyList<SegmentAnalysisRow> Segments);
