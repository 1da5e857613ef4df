/*
 * Backs a workspace that lists kits from the database session, edits the selected kit's name,
 * initials, comments and import flag, and manages that kit's IDs and import history rows.
 * Selecting a kit copies its fields into the Edit properties and starts a background load of the
 * two detail lists. The database commands run inside RunAsync, which owns IsBusy and Status and
 * logs failures. Kit-level changes reload the whole list through RefreshAsync and then notify
 * NavigationService. Kit ID and history changes only reload the detail lists. Nothing happens
 * while the session has no Profiles store.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Data;
using Dormedex.Core.Import;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Profiles workspace: browse the kits, edit identity, reorder, create/delete, kit-key registry,
/// import history.
/// </summary>
public sealed partial class ProfilesViewModel : WorkspaceViewModel
{
    /// <summary>
    /// The session's Profiles store can be null, so every method checks it first and returns
    /// without effect.
    /// </summary>
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<ProfilesViewModel> _log;

    public ProfilesViewModel(DatabaseSession session, NavigationService navigation, ILogger<ProfilesViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
    }

    public override string Title => "Profiles";

    public ObservableCollection<DormedexProfile> Profiles { get; } = new();
    public ObservableCollection<ImportHistoryRow> ImportHistory { get; } = new();
    public ObservableCollection<KitKeyDisplay> KitKeys { get; } = new();

    /// <summary>
    /// Changing this overwrites the Edit fields from the new kit, so unsaved edits to the previous
    /// kit are discarded.
    /// </summary>
    [ObservableProperty] private DormedexProfile? _selectedProfile;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editInitials = "";
    [ObservableProperty] private string _editComments = "";
    [ObservableProperty] private bool _importExistingOnly;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// These three fields are the form for the kit ID panel. A successful save clears the value and
    /// name and leaves the vendor as it was.
    /// </summary>
    [ObservableProperty] private CsvVendorOption? _newKeyVendor;
    [ObservableProperty] private string _newKeyValue = "";
    [ObservableProperty] private string _newKeyName = "";

    // The kit ID being edited in place — 0 = adding a new one, not editing.
    [ObservableProperty] private long _editingKitKeyId;

    /// <summary>The submit-button label for the Kit IDs add/edit panel — flips to "Save Kit ID" while editing.</summary>
    public string KitKeySaveLabel => EditingKitKeyId > 0 ? "Save Kit ID" : "Add Kit ID";

    /// <summary>True while a kit ID is being edited in place (the panel's Save/Cancel mode, vs adding a new one).</summary>
    public bool IsEditingKitKey => EditingKitKeyId > 0;

    partial void OnSelectedProfileChanged(DormedexProfile? value)
    {
        EditName = value?.Name ?? "";
        EditInitials = value?.Initials ?? "";
        EditComments = value?.Comments ?? "";
        ImportExistingOnly = value?.ImportExistingOnly ?? false;
        // KitPersonDisplay is computed from SelectedProfile, so it has no generated notification
        // and must be raised by hand.
        OnPropertyChanged(nameof(KitPersonDisplay));
        // Fire-and-forget: LoadDetailAsync catches and logs its own errors, so nothing is awaited
        // here. Of two fast selection changes, only the later kit's rows land in the lists.
        _ = LoadDetailAsync(value);
    }

    partial void OnEditingKitKeyIdChanged(long value)
    {
        // Both labels derive from EditingKitKeyId, so the bound panel only updates when they are
        // raised here.
        OnPropertyChanged(nameof(KitKeySaveLabel));
        OnPropertyChanged(nameof(IsEditingKitKey));
    }

    [RelayCommand]
    private void EditKitKey(KitKeyDisplay? key)
    {
        if (key is null) return;
        EditingKitKeyId = key.Id;
        // If the key's source code matches no entry in KeyVendors, the previously chosen vendor
        // stays selected, and a save then writes that vendor's code.
        NewKeyVendor = KeyVendors.FirstOrDefault(v => v.Code == key.SourceCode) ?? NewKeyVendor;
        NewKeyValue = key.Key;
        NewKeyName = key.MatchName ?? "";
    }

    [RelayCommand]
    private void CancelKitKeyEdit()
    {
        // Zero puts the panel back in add mode. The vendor choice is deliberately kept.
        EditingKitKeyId = 0;
        NewKeyValue = "";
        NewKeyName = "";
    }

    /// <summary>Vendors the kit-key picker offers, in dropdown order.</summary>
    public IReadOnlyList<CsvVendorOption> KeyVendors { get; } =
    [
        new CsvVendorOption("GEDmatch", VendorSource.GedMatch),
        new CsvVendorOption("FTDNA", VendorSource.Ftdna),
        new CsvVendorOption("Ancestry", VendorSource.Ancestry),
        new CsvVendorOption("MyHeritage", VendorSource.MyHeritage),
        new CsvVendorOption("23andMe", VendorSource.TwentyThreeAndMe),
    ];

    /// <summary>Reload the kits when the workspace is shown.</summary>
    public override Task ActivateAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        if (_session.Profiles is null) return;
        var profiles = await _session.Profiles.GetAllAsync();
        // The Id is taken before Clear, which makes the bound list set SelectedProfile to null
        // (blanking the edit fields until the selection is set again below).
        var selectedId = SelectedProfile?.Id;
        Profiles.Clear();
        foreach (var p in profiles) Profiles.Add(p);
        // Re-find the selection by Id because the list now holds fresh instances; a kit that no
        // longer exists falls back to the first kit.
        SelectedProfile = Profiles.FirstOrDefault(p => p.Id == selectedId) ?? Profiles.FirstOrDefault();
    }

    /// <summary>Describes the selected kit's linked kit person.</summary>
    public string KitPersonDisplay => SelectedProfile?.RelativeId is { } rid ? $"Kit person Id: {rid}" : "No kit person linked.";

    private async Task LoadDetailAsync(DormedexProfile? profile)
    {
        // The lists are cleared before anything else, so the previous kit's rows disappear at
        // once, even when the new selection is null or the load fails.
        ImportHistory.Clear();
        KitKeys.Clear();
        if (profile is null || _session.Profiles is null) return;
        try
        {
            var history = await _session.Profiles.GetImportHistoryAsync(profile.Id);
            var keys = await _session.Profiles.GetKitKeysAsync(profile.Id);
            // Another kit selected meanwhile wins: its own load fills the lists.
            if (!ReferenceEquals(profile, SelectedProfile)) return;
            foreach (var row in history)
                ImportHistory.Add(row);
            foreach (var key in keys)
                KitKeys.Add(new KitKeyDisplay(key.Id, key.Source, VendorSource.DisplayName(key.Source), key.Key, key.MatchName, key.IsPrimary));
        }
        catch (Exception ex) { _log.LogError(ex, "Load profile detail failed"); }
    }

    [RelayCommand]
    private async Task SaveKitKeyAsync()
    {
        // A missing vendor or a blank key value returns silently, with no status message.
        if (_session.Profiles is null || SelectedProfile is null || NewKeyVendor is null || string.IsNullOrWhiteSpace(NewKeyValue)) return;
        await RunAsync(async () =>
        {
            // A blank match name is stored as NULL, not "".
            var name = string.IsNullOrWhiteSpace(NewKeyName) ? null : NewKeyName.Trim();
            // In edit mode only the key's own Id is passed; the selected kit is used only when
            // adding.
            if (EditingKitKeyId > 0)
            {
                await _session.Profiles.UpdateKitKeyAsync(EditingKitKeyId, NewKeyVendor.Code, NewKeyValue.Trim(), name);
                Status = "Kit ID updated.";
            }
            else
            {
                var added = await _session.Profiles.AddKitKeyAsync(SelectedProfile.Id, NewKeyVendor.Code, NewKeyValue.Trim(), name);
                // A false result from AddKitKeyAsync is reported as the kit having no linked kit
                // person.
                Status = added ? "Kit ID added." : "This profile has no linked kit person to attach an ID to.";
            }
            // The form is reset only after the call succeeds. If it throws, RunAsync catches the
            // error and the entered values stay for a retry.
            EditingKitKeyId = 0;
            NewKeyValue = "";
            NewKeyName = "";
            await LoadDetailAsync(SelectedProfile);
        });
    }

    [RelayCommand]
    private async Task SetPrimaryKitKeyAsync(KitKeyDisplay? key)
    {
        if (_session.Profiles is null || key is null || SelectedProfile is null) return;
        await RunAsync(async () =>
        {
            await _session.Profiles.SetPrimaryKitKeyAsync(SelectedProfile.Id, key.Id);
            // The lists are reloaded so that the IsPrimary flags reflect the change. The status is
            // set afterwards because RunAsync cleared it on entry.
            await LoadDetailAsync(SelectedProfile);
            Status = "Primary kit ID set.";
        });
    }

    [RelayCommand]
    private async Task DeleteKitKeyAsync(KitKeyDisplay? key)
    {
        if (_session.Profiles is null || key is null || SelectedProfile is null) return;
        await RunAsync(async () =>
        {
            // There is no confirmation step; the row is deleted and the lists reload.
            await _session.Profiles.DeleteKitKeyAsync(key.Id);
            await LoadDetailAsync(SelectedProfile);
        });
    }

    [RelayCommand]
    private async Task DeleteImportHistoryAsync(ImportHistoryRow? row)
    {
        if (_session.Profiles is null || row is null || SelectedProfile is null) return;
        await RunAsync(async () =>
        {
            await _session.Profiles.DeleteImportHistoryAsync(row.Id);
            await LoadDetailAsync(SelectedProfile);
        });
    }

    [RelayCommand]
    private async Task NewProfileAsync()
    {
        if (_session.Profiles is null) return;
        await RunAsync(async () =>
        {
            // The new kit starts with a placeholder name, no initials or comments, and
            // ImportExistingOnly off.
            var id = await _session.Profiles.CreateAsync(new ProfileEdit("New Kit", null, null, false));
            await RefreshAsync();
            _navigation.RaiseProfilesChanged();
            // RefreshAsync restored the old selection, so the selection is moved to the new kit by
            // the returned id.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Id == id);
            Status = "Created a new kit.";
        });
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // A blank name is ignored silently, so a kit can't be saved without a name.
        if (_session.Profiles is null || SelectedProfile is null || string.IsNullOrWhiteSpace(EditName)) return;
        await RunAsync(async () =>
        {
            // For example, initials of "  AB " are stored as "AB", and all-whitespace comments are
            // stored as null.
            var edit = new ProfileEdit(EditName.Trim(), NullIfBlank(EditInitials), NullIfBlank(EditComments), ImportExistingOnly);
            await _session.Profiles.UpdateAsync(SelectedProfile.Id, edit);
            await RefreshAsync();
            _navigation.RaiseProfilesChanged();
            Status = "Saved.";
        });
    }

    [RelayCommand]
    private async Task DeleteProfileAsync()
    {
        if (_session.Profiles is null || SelectedProfile is null) return;
        // This guard always leaves at least one kit. It runs outside RunAsync, so the message
        // isn't cleared on entry.
        if (Profiles.Count <= 1) { Status = "Can't delete the only kit."; return; }
        // The Id is captured first because SelectedProfile is set to null inside the action.
        var id = SelectedProfile.Id;
        await RunAsync(async () =>
        {
            await _session.Profiles.DeleteAsync(id);
            // Clearing the selection makes RefreshAsync fall back to the first kit instead of
            // searching for the deleted id.
            SelectedProfile = null;
            await RefreshAsync();
            _navigation.RaiseProfilesChanged();
            Status = "Kit deleted (a backup was made first).";
        });
    }

    [RelayCommand]
    private Task MoveUpAsync() => MoveAsync(-1);

    [RelayCommand]
    private Task MoveDownAsync() => MoveAsync(1);

    /// <summary>
    /// Swaps the selected kit with its neighbour and saves the full Id order. For example, with ids
    /// [7,3,9] and 3 selected (index 1), a delta of -1 gives target 0 and the order [3,7,9]. Moving
    /// the first kit up gives target -1 and returns.
    /// </summary>
    private async Task MoveAsync(int delta)
    {
        if (_session.Profiles is null || SelectedProfile is null) return;
        var index = Profiles.IndexOf(SelectedProfile);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Profiles.Count) return;
        var ordered = Profiles.Select(p => p.Id).ToList();
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        await RunAsync(async () =>
        {
            await _session.Profiles.ReorderAsync(ordered);
            // RefreshAsync re-selects by Id, so the selection follows the moved kit.
            await RefreshAsync();
            _navigation.RaiseProfilesChanged();
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Status is cleared first so that an earlier message doesn't linger. IsBusy is reset in
        // finally even when the action throws.
        IsBusy = true;
        Status = "";
        try { await action(); }
        catch (Exception ex) { _log.LogError(ex, "Profile operation failed"); Status = "Operation failed — see log."; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Trims non-blank input and turns empty or whitespace-only input into null, so blank optional
    /// fields are stored as null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
