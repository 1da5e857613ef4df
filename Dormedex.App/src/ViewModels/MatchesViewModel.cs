using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Matches workspace: the active profile's matches, filtered by name and sorted by a column
/// header, one page at a time. Selecting a match opens it in Person.
/// </summary>
public sealed partial class MatchesViewModel : WorkspaceViewModel
{
    /// <summary>Rows read per query; TotalCount tells how many the filter finds in all.</summary>
    public const int PageSize = 500;

    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly IFilePickerService _filePicker;
    private readonly ILogger<MatchesViewModel> _log;
    private MatchSortColumn _sort = MatchSortColumn.DnaShared;
    private bool _descending = true;

    public MatchesViewModel(DatabaseSession session, NavigationService navigation, IFilePickerService filePicker, ILogger<MatchesViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _filePicker = filePicker;
        _log = log;
        _navigation.PeopleChanged += async (_, _) =>
        {
            // An event handler cannot let the exception escape: log it.
            try { await ReloadAsync(); }
            catch (Exception ex) { _log.LogError(ex, "Reload matches failed"); }
        };
    }

    public override string Title => "Matches";

    public ObservableCollection<MatchRowViewModel> Rows { get; } = new();

    [ObservableProperty] private string? _filterText;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private long _totalCount;
    [ObservableProperty] private MatchRowViewModel? _selectedRow;

    /// <summary>Shown again or the profile switched: read the list anew.</summary>
    public override Task ActivateAsync() => ReloadAsync();

    /// <summary>Choosing a match makes it the working match, shown in Person.</summary>
    partial void OnSelectedRowChanged(MatchRowViewModel? value)
    {
        if (value != null) _navigation.RequestPerson(value.RelativeId);
    }

    [RelayCommand]
    private Task ApplyFilterAsync() => ReloadAsync();

    /// <summary>A second click on the same column flips the direction; a new column starts with names A→Z, numbers largest first.</summary>
    public Task SortByAsync(MatchSortColumn column)
    {
        _descending = column == _sort ? !_descending : column != MatchSortColumn.Name;
        _sort = column;
        return ReloadAsync();
    }

    /// <summary>Creates a person under the active profile, named by the filter text, and opens it.</summary>
    [RelayCommand]
    private async Task AddPersonAsync()
    {
        if (!_session.IsOpen || _session.ActiveProfile is not { } profile) return;
        var name = string.IsNullOrWhiteSpace(FilterText) ? "New Person" : FilterText.Trim();
        var id = await _session.PersonAdmin.CreatePersonAsync(profile.Id, name);
        _navigation.RaisePeopleChanged();
        _navigation.RequestPerson(id);
    }

    /// <summary>Writes the rows shown, in their order, to a CSV file the user picks.</summary>
    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        var path = await _filePicker.PickFileToSaveAsync("Export matches", "matches.csv", "csv");
        if (path is null) return;
        var csv = new StringBuilder("Name,Shared cM,Largest Segment cM,Segments,Relationship,Side,Source,Status\n");
        foreach (var r in Rows)
        {
            csv.AppendJoin(',', new[]
            {
                Quote(r.Name), Number(r.SharedCm), Number(r.LargestSegmentCm), Number(r.SegmentCount),
                Quote(r.Relationship), Quote(r.Side), Quote(r.Source), Quote(r.Status),
            }).Append('\n');
        }
        await File.WriteAllTextAsync(path, csv.ToString());
    }

    private async Task ReloadAsync()
    {
        if (!_session.IsOpen || _session.ActiveProfile is not { } profile)
        {
            Rows.Clear();
            TotalCount = 0;
            return;
        }
        IsBusy = true;
        try
        {
            var reference = await _session.Reference.LoadAsync();
            var page = await _session.MatchList.GetPageAsync(profile.Id, FilterText, _sort, _descending, 0, PageSize);
            TotalCount = await _session.MatchList.CountAsync(profile.Id, FilterText);
            Rows.Clear();
            foreach (var row in page) Rows.Add(new MatchRowViewModel(row, reference));
        }
        finally { IsBusy = false; }
    }

    private static string Quote(string? s) => s is null ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

    private static string Number(IFormattable? n) => n?.ToString(null, CultureInfo.InvariantCulture) ?? "";
}
