using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Dna;
using Dormedex.Data.Painter;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>One painted segment: its place on the chromosome track, side fill and group outline.</summary>
public sealed record PainterBar(PainterSegment Segment, double Left, double Top, double Width, IBrush Fill, IBrush Stroke)
{
    public string Tip => $"{Segment.Name}: {Segment.StartMb:0.##}–{Segment.EndMb:0.##} Mb, {Segment.Cm:0.#} cM, " +
        $"side {PainterLayout.Code(Segment.Side)}{(string.IsNullOrEmpty(Segment.GroupName) ? "" : ", group " + Segment.GroupName)}";
}

/// <summary>One chromosome track with its painted segments.</summary>
public sealed record PainterChromosome(int Chr, string Label, double Width, double Height, IReadOnlyList<PainterBar> Bars);

/// <summary>
/// The Chromosome Browser: the active profile's segments painted per chromosome by side and group
/// colour, and the painter's writes (side, group, merge). Scoped to the working match while one is
/// selected.
/// </summary>
public sealed partial class ChromosomeBrowserViewModel : WorkspaceViewModel
{
    /// <summary>Track width in pixels of the longest chromosome (1).</summary>
    public const double TrackWidth = 800;
    public const double RowHeight = 12;

    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<ChromosomeBrowserViewModel> _log;

    public ChromosomeBrowserViewModel(DatabaseSession session, NavigationService navigation, ILogger<ChromosomeBrowserViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
        // The working match is the person last opened; the shell clears it through ClearScope.
        _navigation.PersonRequested += (_, relativeId) => ScopeRelativeId = relativeId;
    }

    public override string Title => "Chromosome Browser";
    public override bool IsPersonScoped => true;

    public ObservableCollection<PainterChromosome> Chromosomes { get; } = new();
    public ObservableCollection<PainterSegment> Segments { get; } = new();
    public ObservableCollection<string> Groups { get; } = new();

    /// <summary>The side codes the side commands take.</summary>
    public IReadOnlyList<string> SideCodes { get; } = ["P", "M", "B", "?"];

    /// <summary>The working match's relative id; null paints the whole profile.</summary>
    [ObservableProperty] private long? _scopeRelativeId;
    [ObservableProperty] private string _scopeText = "";
    [ObservableProperty] private PainterSegment? _selectedSegment;
    [ObservableProperty] private string? _selectedGroup;
    [ObservableProperty] private string _targetGroup = "";
    [ObservableProperty] private string _status = "";

    /// <summary>Drops the working match: the next load paints the whole profile.</summary>
    public void ClearScope() => ScopeRelativeId = null;

    public override Task ActivateAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        var profile = _session.ActiveProfile;
        if (!_session.IsOpen || profile is null)
        {
            Chromosomes.Clear();
            Segments.Clear();
            Groups.Clear();
            ScopeText = "No active profile.";
            return;
        }
        var all = await _session.Painter.GetSegmentsAsync(profile.Id);
        var colors = await _session.Reference.GetGroupColorsAsync();
        // Taken before Groups.Clear, which makes the bound list drop the chosen group.
        var group = SelectedGroup;
        // Cleared after the reads, so two loads that overlap do not both add their rows.
        Chromosomes.Clear();
        Segments.Clear();
        Groups.Clear();
        var segments = ScopeRelativeId is { } id ? all.Where(s => s.RelativeId == id).ToList() : all.ToList();
        ScopeText = ScopeRelativeId is null
            ? $"{profile.Name}: whole profile, {segments.Count} segments"
            : $"{profile.Name}: {segments.FirstOrDefault()?.Name ?? "#" + ScopeRelativeId}, {segments.Count} segments";
        foreach (var s in segments) Segments.Add(s);
        foreach (var g in all.Select(s => s.GroupName).Where(g => !string.IsNullOrEmpty(g)).Distinct().Order())
            Groups.Add(g!);
        // The chosen group stays chosen while it still exists.
        SelectedGroup = Groups.FirstOrDefault(g => g == group);

        double scale = TrackWidth / (Chromosome.LengthBp(1) / 1_000_000.0);
        foreach (var chr in Chromosome.DisplayOrder)
        {
            var onChr = segments.Where(s => s.Chr == chr).ToList();
            var rows = PainterLayout.StackRows(onChr.Select(s => (s.StartMb, s.EndMb)).ToList());
            var bars = onChr.Select((s, i) => new PainterBar(s,
                Math.Min(s.StartMb, s.EndMb) * scale,
                rows[i] * RowHeight,
                Math.Max(2, Math.Abs(s.EndMb - s.StartMb) * scale),
                SideBrush(s.Side),
                s.GroupName is { Length: > 0 } g && colors.TryGetValue(g, out var hex)
                    ? new ImmutableSolidColorBrush(Color.Parse(hex)) : Brushes.Transparent)).ToList();
            int rowCount = rows.Length == 0 ? 1 : rows.Max() + 1;
            Chromosomes.Add(new PainterChromosome(chr, Chromosome.Label(chr),
                Chromosome.LengthBp(chr) / 1_000_000.0 * scale, rowCount * RowHeight, bars));
        }
    }

    private static IBrush SideBrush(PainterSide side) => side switch
    {
        PainterSide.Paternal => Brushes.SteelBlue,
        PainterSide.Maternal => Brushes.IndianRed,
        PainterSide.Both => Brushes.MediumPurple,
        _ => Brushes.Gray,
    };

    [RelayCommand]
    private Task SetSegmentSideAsync(string code) => WriteAsync(id =>
        SelectedSegment is { } s ? _session.Painter.SetSideAsync(id, [s.Key], PainterLayout.SideOf(code)) : Task.FromResult(0));

    [RelayCommand]
    private Task SetGroupSideAsync(string code) => WriteAsync(id =>
        _session.Painter.SetGroupSideAsync(id, SelectedGroup ?? "", PainterLayout.SideOf(code)));

    [RelayCommand]
    private Task MoveToGroupAsync() => WriteAsync(id =>
        SelectedSegment is { } s ? _session.Painter.MoveToGroupAsync(id, [s.Key], TargetGroup) : Task.FromResult(0));

    /// <summary>Merges the selected group into the target group.</summary>
    [RelayCommand]
    private Task MergeGroupsAsync() => WriteAsync(id =>
        _session.Painter.MergeGroupsAsync(id, SelectedGroup ?? "", TargetGroup));

    private async Task WriteAsync(Func<long, Task<int>> write)
    {
        if (_session.ActiveProfile is not { } profile) return;
        try
        {
            var changed = await write(profile.Id);
            await LoadAsync();
            Status = $"{changed} segment rows changed.";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Painter write failed");
            Status = ex.Message;
        }
    }
}
