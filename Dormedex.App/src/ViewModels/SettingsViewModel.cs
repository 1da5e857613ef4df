/*
 * Drives the Settings workspace: ActivateAsync fills every card from the open DatabaseSession, and
 * each card's database-changing commands go through one wrapper (RunMaintenanceAsync,
 * RunReferenceAsync or RunFalsePositiveAsync). That wrapper checks the session, runs the change
 * and puts the returned message into that card's status property. It then reloads that card's data
 * and turns any exception into a logged "Failed:" message. Sources and statuses each use one form:
 * a non-null editing code makes Save update instead of add, and CancelSourceEdit or
 * CancelStatusEdit returns the form to add mode. False-positive regions always belong to the
 * session's active profile.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Settings workspace: database facts and maintenance, data sources, match statuses,
/// false-positive regions of the active profile and the CSV import templates.
/// </summary>
public sealed partial class SettingsViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<SettingsViewModel> _log;

    public SettingsViewModel(DatabaseSession session, NavigationService navigation, ILogger<SettingsViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
        // CsvTemplates shares this session and logger, and ActivateAsync loads it after the other
        // cards.
        CsvTemplates = new CsvTemplatesViewModel(session, log);
    }

    public override string Title => "Settings";

    /// <summary>
    /// A new AboutViewModel is built on every read just to take its version text.
    /// </summary>
    public string AppVersion => new AboutViewModel().AppVersion;
    public string LogFolder => DormedexPaths.LogDirectory;
    public CsvTemplatesViewModel CsvTemplates { get; }

    // --- Database ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeDisplay))]
    private DatabaseInfo? _info;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _maintenanceStatus = "";

    /// <summary>
    /// Divides by 1048576 (1024 × 1024), so 5,242,880 bytes shows as "5.0 MB"; with no Info loaded
    /// it shows an empty string.
    /// </summary>
    public string SizeDisplay => Info is null ? "" : $"{Info.SizeBytes / 1048576.0:N1} MB";

    // --- Sources and statuses ---

    [ObservableProperty] private IReadOnlyList<DormedexSource> _sources = [];
    [ObservableProperty] private IReadOnlyList<DormedexStatusCode> _statuses = [];
    [ObservableProperty] private string _referenceStatus = "";

    [ObservableProperty] private string _newSourceName = "";
    [ObservableProperty] private string _newSourceShort = "";
    /// <summary>
    /// Defaults to true, and CancelSourceEdit restores that default for the next new source.
    /// </summary>
    [ObservableProperty] private bool _newSourceHasSegments = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceSaveLabel))]
    private int? _editingSourceCode;

    public string SourceSaveLabel => EditingSourceCode is null ? "Add source" : "Save source";

    [ObservableProperty] private string _newStatusName = "";
    [ObservableProperty] private bool _newStatusHidden;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusSaveLabel))]
    private int? _editingStatusCode;

    public string StatusSaveLabel => EditingStatusCode is null ? "Add status" : "Save status";

    // --- False-positive regions ---

    [ObservableProperty] private IReadOnlyList<FalsePositiveRow> _falsePositives = [];
    /// <summary>
    /// Starts at chromosome 1; a null value is also treated as 1 when a region is added.
    /// </summary>
    [ObservableProperty] private decimal? _newFpChr = 1;
    [ObservableProperty] private string _newFpStart = "";
    [ObservableProperty] private string _newFpEnd = "";
    [ObservableProperty] private string _falsePositiveStatus = "";

    /// <summary>Reloads every card; the regions follow the active profile.</summary>
    public override async Task ActivateAsync()
    {
        // With no open database the cards keep whatever they last showed and no message is set.
        if (!_session.IsOpen) return;
        try
        {
            // The steps run in order, so a failure in any of them skips the later cards and is
            // reported through MaintenanceStatus.
            Info = await _session.Maintenance.GetInfoAsync();
            await LoadReferenceAsync();
            await LoadFalsePositivesAsync();
            await CsvTemplates.LoadAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Loading settings failed");
            MaintenanceStatus = $"Loading failed: {ex.Message}";
        }
    }

    /// <summary>
    /// [RelayCommand] generates a command from each method, named without the Async suffix, e.g.
    /// RemoveOrphansCommand.
    /// </summary>
    [RelayCommand]
    private Task RemoveOrphansAsync() => RunMaintenanceAsync(async () =>
        $"Removed {await _session.Maintenance.RemoveOrphansAsync():N0} orphaned rows.");

    /// <summary>
    /// Divides VacuumAsync's result by 1024 for the KB figure, so 204800 shows as "200 KB
    /// reclaimed".
    /// </summary>
    [RelayCommand]
    private Task CompactAsync() => RunMaintenanceAsync(async () =>
        $"Compacted: {await _session.Maintenance.VacuumAsync() / 1024.0:N0} KB reclaimed.");

    [RelayCommand]
    private Task RecomputeFamilyGroupsAsync() => RunMaintenanceAsync(async () =>
    {
        if (_session.ActiveProfile is not { } profile) return "Select a profile first.";
        // Progress<string> raises its handler on the context captured when it is constructed, so
        // MaintenanceStatus shows live progress until the returned summary replaces it.
        int groups = await _session.Maintenance.RecomputeFamilyGroupsAsync(
            profile.Id, new Progress<string>(m => MaintenanceStatus = m));
        // Raised only after a successful recompute; an exception from the recompute skips it.
        _navigation.RaisePeopleChanged();
        return $"Family groups recomputed: {groups:N0} spouse groups.";
    });

    private async Task RunMaintenanceAsync(Func<Task<string>> work)
    {
        if (!_session.IsOpen) return;
        // IsBusy is set only after the open check and cleared in finally, so an exception cannot
        // leave the card stuck busy.
        IsBusy = true;
        try
        {
            MaintenanceStatus = await work();
            // Info is reread after every job, including the "Select a profile first." early
            // return, so the size reflects orphan removal or compaction.
            Info = await _session.Maintenance.GetInfoAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Maintenance failed");
            MaintenanceStatus = $"Failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Sources and statuses ---

    private async Task LoadReferenceAsync()
    {
        ReferenceData data = await _session.Reference.LoadAsync();
        Sources = data.Sources;
        Statuses = data.Statuses;
    }

    [RelayCommand]
    private Task SaveSourceAsync() => RunReferenceAsync(async () =>
    {
        string name = NewSourceName.Trim();
        if (name.Length == 0) return "Enter a source name.";
        // A non-null EditingSourceCode means the form holds an existing source, so Save updates it
        // instead of adding.
        if (EditingSourceCode is int code)
            await _session.Reference.UpdateSourceAsync(code, name, NewSourceShort.Trim(), NewSourceHasSegments);
        else
            await _session.Reference.AddSourceAsync(name, NewSourceShort.Trim(), null, NewSourceHasSegments);
        // Reached only after the write succeeds; on an exception the form keeps the typed values
        // for another try.
        CancelSourceEdit();
        return $"Saved source {name}.";
    });

    [RelayCommand]
    private void EditSource(DormedexSource? source)
    {
        if (source is null) return;
        EditingSourceCode = source.SourceCode;
        NewSourceName = source.Name;
        // A null short name becomes empty so the form's string properties stay non-null.
        NewSourceShort = source.ShortName ?? "";
        NewSourceHasSegments = source.HasSegmentData;
    }

    [RelayCommand]
    private void CancelSourceEdit()
    {
        EditingSourceCode = null;
        NewSourceName = "";
        NewSourceShort = "";
        NewSourceHasSegments = true;
    }

    /// <summary>
    /// A null source yields an empty message, which clears ReferenceStatus, and the reference lists
    /// are still reloaded.
    /// </summary>
    [RelayCommand]
    private Task DeleteSourceAsync(DormedexSource? source) => RunReferenceAsync(async () =>
        source is null ? "" :
        await _session.Reference.DeleteSourceAsync(source.SourceCode)
            ? $"Deleted source {source.Name}."
            : $"{source.Name} is built in or in use, so it was not deleted.");

    [RelayCommand]
    private Task SaveStatusAsync() => RunReferenceAsync(async () =>
    {
        string name = NewStatusName.Trim();
        if (name.Length == 0) return "Enter a status name.";
        if (EditingStatusCode is int code)
            await _session.Reference.UpdateStatusAsync(code, name, NewStatusHidden);
        else
            await _session.Reference.AddStatusAsync(name, NewStatusHidden);
        CancelStatusEdit();
        return $"Saved status {name}.";
    });

    [RelayCommand]
    private void EditStatus(DormedexStatusCode? status)
    {
        if (status is null) return;
        EditingStatusCode = status.StatusCode;
        NewStatusName = status.Name;
        NewStatusHidden = status.IsHidden;
    }

    [RelayCommand]
    private void CancelStatusEdit()
    {
        EditingStatusCode = null;
        NewStatusName = "";
        NewStatusHidden = false;
    }

    [RelayCommand]
    private Task DeleteStatusAsync(DormedexStatusCode? status) => RunReferenceAsync(async () =>
        status is null ? "" :
        await _session.Reference.DeleteStatusAsync(status.StatusCode)
            ? $"Deleted status {status.Name}."
            : $"{status.Name} is built in or in use, so it was not deleted.");

    private async Task RunReferenceAsync(Func<Task<string>> work)
    {
        // Unlike the region wrapper, a closed session gives no message here.
        if (!_session.IsOpen) return;
        try
        {
            ReferenceStatus = await work();
            // Reloads even after a validation message such as "Enter a source name.", which just
            // repaints the same lists.
            await LoadReferenceAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reference table change failed");
            ReferenceStatus = $"Failed: {ex.Message}";
        }
    }

    // --- False-positive regions ---

    private async Task LoadFalsePositivesAsync()
    {
        // With no active profile the list is emptied, so regions of a previous profile do not stay
        // on screen.
        FalsePositives = _session.ActiveProfile is { } profile
            ? await _session.FalsePositive.GetRowsAsync(profile.Id)
            : [];
    }

    [RelayCommand]
    private Task AddFalsePositiveAsync() => RunFalsePositiveAsync(async profileId =>
    {
        // double.TryParse uses the current culture, so the decimal separator follows it; both
        // fields must parse or nothing is written.
        if (!double.TryParse(NewFpStart, out double start) || !double.TryParse(NewFpEnd, out double end))
            return "Enter the start and end in Mbp.";
        // The chromosome is truncated to an integer, so 2.7 becomes 2, and a cleared box falls
        // back to 1.
        await _session.FalsePositive.AddAsync(profileId, (int)(NewFpChr ?? 1), start, end);
        // The position boxes clear only after AddAsync succeeds; the chromosome stays for the next
        // region.
        NewFpStart = "";
        NewFpEnd = "";
        return "Region added.";
    });

    [RelayCommand]
    private Task DeleteFalsePositiveAsync(FalsePositiveRow? row) => RunFalsePositiveAsync(async _ =>
    {
        if (row is null) return "";
        await _session.FalsePositive.DeleteAsync(row.Id);
        return "Region deleted.";
    });

    [RelayCommand]
    private Task SeedDefaultFalsePositivesAsync() => RunFalsePositiveAsync(async profileId =>
        $"Added {await _session.FalsePositive.SeedDefaultsAsync(profileId)} default regions.");

    [RelayCommand]
    private Task ClearAllFalsePositivesAsync() => RunFalsePositiveAsync(async profileId =>
    {
        await _session.FalsePositive.DeleteAllForProfileAsync(profileId);
        return "All regions cleared.";
    });

    private async Task RunFalsePositiveAsync(Func<long, Task<string>> work)
    {
        // Every region command needs both an open database and an active profile, whose Id is
        // handed to the work delegate; the delete ignores it and removes by row Id.
        if (!_session.IsOpen || _session.ActiveProfile is not { } profile)
        {
            FalsePositiveStatus = "Open a database and select a profile first.";
            return;
        }
        try
        {
            FalsePositiveStatus = await work(profile.Id);
            await LoadFalsePositivesAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "False-positive change failed");
            FalsePositiveStatus = $"Failed: {ex.Message}";
        }
    }
}
