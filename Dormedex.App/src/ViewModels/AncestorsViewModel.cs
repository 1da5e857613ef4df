using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>A tree owner in the list: a relative with a stored Ahnentafel.</summary>
public sealed record AncestorOwner(long RelativeId, string Name, long EntryCount);

/// <summary>One ancestor placed in its generation: position and side come from the Ahnentafel number.</summary>
public sealed record AncestorCell(AhnentafelEntry Entry, long Position, string SideCode)
{
    // Name holds the whole name; the surname stands in only when there is no name.
    public string Display => $"{Entry.Seq}. {Entry.Name ?? Entry.Surname}".TrimEnd() +
        (Entry.BirthYear is null && Entry.DeathYear is null ? "" : $" ({Entry.BirthYear}–{Entry.DeathYear})");
}

/// <summary>One generation row of the Ahnentafel.</summary>
public sealed record AncestorGeneration(int Number, IReadOnlyList<AncestorCell> Ancestors)
{
    public string Label => $"Generation {Number}";
}

/// <summary>
/// The Ancestors workspace: the owners with a stored Ahnentafel, and the selected owner's tree laid
/// out by generation. The working match's tree is shown through <see cref="ShowOwnerAsync"/>.
/// </summary>
public sealed partial class AncestorsViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<AncestorsViewModel> _log;

    public AncestorsViewModel(DatabaseSession session, NavigationService navigation, ILogger<AncestorsViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
    }

    public override string Title => "Ancestors";
    public override bool IsPersonScoped => true;

    public ObservableCollection<AncestorOwner> Owners { get; } = new();
    public ObservableCollection<AncestorGeneration> Generations { get; } = new();

    [ObservableProperty] private long? _ownerRelativeId;
    [ObservableProperty] private string _ownerName = "";
    [ObservableProperty] private string _status = "";

    /// <summary>True while an owner's tree is shown instead of the owner list.</summary>
    public bool HasOwner => OwnerRelativeId is not null;

    partial void OnOwnerRelativeIdChanged(long? value) => OnPropertyChanged(nameof(HasOwner));

    public override async Task ActivateAsync()
    {
        if (!_session.IsOpen) return;
        var owners = await _session.Ahnentafel.GetOwnersAsync(500);
        Owners.Clear();
        foreach (var (id, name, count) in owners)
            Owners.Add(new AncestorOwner(id, name, count));
        if (!HasOwner) Status = Owners.Count == 0 ? "No stored Ahnentafels." : $"{Owners.Count} trees.";
    }

    [RelayCommand]
    private Task OpenOwnerAsync(AncestorOwner? owner) =>
        owner is null ? Task.CompletedTask : ShowOwnerAsync(owner.RelativeId, owner.Name);

    /// <summary>Shows the Ahnentafel of <paramref name="relativeId"/>, one row per generation.</summary>
    public async Task ShowOwnerAsync(long relativeId, string? name)
    {
        OwnerRelativeId = relativeId;
        OwnerName = name ?? $"#{relativeId}";
        Generations.Clear();
        if (!_session.IsOpen) return;
        IReadOnlyList<AhnentafelEntry> entries;
        try
        {
            entries = await _session.Ahnentafel.GetForOwnerAsync(relativeId);
        }
        catch (Exception ex)
        {
            // The shell calls this from an async void handler: report, don't throw.
            _log.LogError(ex, "Could not read the Ahnentafel of {RelativeId}", relativeId);
            Status = ex.Message;
            return;
        }
        foreach (var gen in entries.GroupBy(e => AhnentafelMath.Generation(e.Seq)).Where(g => g.Key > 0).OrderBy(g => g.Key))
        {
            Generations.Add(new AncestorGeneration(gen.Key, gen
                .Select(e => new AncestorCell(e, AhnentafelMath.PositionInGeneration(e.Seq), AhnentafelMath.SideCode(e.Seq)))
                .OrderBy(c => c.Position).ToList()));
        }
        Status = entries.Count == 0 ? $"No Ahnentafel stored for {OwnerName}." : $"{OwnerName}: {entries.Count} ancestors.";
    }

    /// <summary>Returns to the owner list.</summary>
    [RelayCommand]
    public void ClearOwner()
    {
        OwnerRelativeId = null;
        OwnerName = "";
        Generations.Clear();
        Status = "";
    }
}
