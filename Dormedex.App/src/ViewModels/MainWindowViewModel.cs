using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Model;
using Dormedex.Data;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// Root view model for the application shell: the open Database, the workspace navigation list,
/// the Profile switcher, and the swappable active workspace.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly DatabaseSession _session;
    private readonly IFilePickerService _filePicker;
    private readonly NavigationService _navigation;
    private readonly PersonViewModel _person;
    private readonly SearchViewModel _search;
    private readonly AncestorsViewModel _ancestors;
    private readonly ChromosomeBrowserViewModel _chromosomeBrowser;
    private readonly ILogger<MainWindowViewModel> _log;

    public MainWindowViewModel(
        DatabaseSession session,
        IFilePickerService filePicker,
        NavigationService navigation,
        DashboardViewModel dashboard,
        MatchesViewModel matches,
        PersonViewModel person,
        ChromosomeBrowserViewModel chromosomeBrowser,
        AncestorsViewModel ancestors,
        AnalysisViewModel analysis,
        SearchViewModel search,
        ImportViewModel import,
        ProfilesViewModel profiles,
        ResearchViewModel research,
        SettingsViewModel settings,
        AboutViewModel about,
        ILogger<MainWindowViewModel> log)
    {
        _session = session;
        _filePicker = filePicker;
        _navigation = navigation;
        _person = person;
        _search = search;
        _ancestors = ancestors;
        _chromosomeBrowser = chromosomeBrowser;
        _log = log;
        // This order is the top-nav order. Workspaces[0] is the landing workspace after a database
        // loads.
        Workspaces = new ObservableCollection<WorkspaceViewModel>
        {
            dashboard, profiles, matches, person, chromosomeBrowser, ancestors, analysis, search, import, research, settings, about,
        };
        // SelectedWorkspace is left unset, so no workspace activates before a database is open.
        CurrentContent = new WelcomeViewModel();
        _navigation.PersonRequested += OnPersonRequested;
        _navigation.ProfilesChanged += async (_, _) =>
        {
            try { await ReloadProfilesAsync(); }
            catch (Exception ex) { _log.LogError(ex, "Reloading the profiles failed"); StatusMessage = ex.Message; }
        };
        _navigation.WorkspaceRequested += (_, title) =>
            SelectedWorkspace = Workspaces.FirstOrDefault(w => w.Title == title) ?? SelectedWorkspace;
    }

    /// <summary>The Profiles present in the open Database, for the switcher.</summary>
    public ObservableCollection<DormedexProfile> Profiles { get; } = new();

    /// <summary>Navigation entries, in top-nav order.</summary>
    public ObservableCollection<WorkspaceViewModel> Workspaces { get; }

    /// <summary>True once a Database is open.</summary>
    public bool IsDatabaseOpen => _session.IsOpen;

    /// <summary>Global find-a-match: searches all names and opens the Search workspace.</summary>
    [RelayCommand]
    private async Task GlobalSearchAsync()
    {
        // Blank or whitespace-only text is ignored, and so is any search while no database is
        // open.
        if (!_session.IsOpen || string.IsNullOrWhiteSpace(GlobalSearchText))
        {
            return;
        }
        // Switch workspaces before the query so its results appear in view.
        SelectedWorkspace = _search;
        await _search.RunQuickAsync(GlobalSearchText.Trim());
    }

    /// <summary>Opens a Database given via DORMEDEX_OPEN_DB (development aid).</summary>
    public async Task TryAutoOpenAsync()
    {
        var path = Environment.GetEnvironmentVariable("DORMEDEX_OPEN_DB");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }
        // Load failures only set StatusMessage and are not rethrown, so the steps below still run.
        await LoadDatabaseAsync(() => _session.OpenAsync(path), path);
        var startWorkspace = Environment.GetEnvironmentVariable("DORMEDEX_START_WORKSPACE");
        if (!string.IsNullOrWhiteSpace(startWorkspace))
        {
            var target = Workspaces.FirstOrDefault(w => string.Equals(w.Title, startWorkspace, StringComparison.OrdinalIgnoreCase));
            if (target != null) SelectedWorkspace = target;
        }
        // Development aid: open a specific person's page and run a study directly.
        if (long.TryParse(Environment.GetEnvironmentVariable("DORMEDEX_OPEN_PERSON"), out var autoPerson))
        {
            _navigation.RequestPerson(autoPerson);
        }
        var autoRun = Environment.GetEnvironmentVariable("DORMEDEX_AUTORUN");
        // The automatic study runs only when the selected workspace is the Analysis one.
        if (!string.IsNullOrWhiteSpace(autoRun) && SelectedWorkspace is AnalysisViewModel analysisWs)
        {
            if (autoRun.Equals("triangulation", StringComparison.OrdinalIgnoreCase))
                await analysisWs.RunTriangulationCommand.ExecuteAsync(null);
            else if (autoRun.Equals("icw", StringComparison.OrdinalIgnoreCase))
                await analysisWs.BuildMatrixCommand.ExecuteAsync(null);
        }
    }

    /// <summary>Cross-workspace navigation: opening a match profile goes to the Person workspace.</summary>
    private async void OnPersonRequested(object? sender, long relativeId)
    {
        // Select the workspace first, then load the person. The ancestors view and the match name
        // both read DisplayName, which is only filled after ShowPersonAsync.
        SelectedWorkspace = _person;
        await _person.ShowPersonAsync(relativeId);
        // Ancestors live under the person too.
        await _ancestors.ShowOwnerAsync(relativeId, _person.DisplayName);
        // This is set last so the person-scoped markers appear once the name is known.
        SelectedMatchName = _person.DisplayName;
    }

    /// <summary>True while a match is the working scope (person-scoped nav unlocks).</summary>
    public bool HasSelectedMatch => !string.IsNullOrEmpty(SelectedMatchName);

    /// <summary>Clears the working match: collapses the nav back to the studies.</summary>
    [RelayCommand]
    private async Task ClearSelectedMatchAsync()
    {
        _person.ClearPerson();
        _ancestors.ClearOwner();
        _chromosomeBrowser.ClearScope();
        SelectedMatchName = null;
        // A person-scoped workspace that is already showing is re-activated so it drops the
        // cleared person.
        if (SelectedWorkspace is { IsPersonScoped: true } personScoped)
        {
            await personScoped.ActivateAsync();
        }
    }

    /// <summary>Opens an existing Database file chosen via the file picker.</summary>
    [RelayCommand]
    private async Task OpenDatabaseAsync()
    {
        var path = await _filePicker.PickDatabaseToOpenAsync();
        if (path is null)
        {
            return;
        }
        await LoadDatabaseAsync(() => _session.OpenAsync(path), path);
    }

    /// <summary>Creates a fresh, empty Database at the chosen path and opens it.</summary>
    [RelayCommand]
    private async Task NewDatabaseAsync()
    {
        var path = await _filePicker.PickDatabaseToCreateAsync();
        if (path is null)
        {
            return;
        }
        // The delete runs inside the load, so a file that cannot be replaced is reported like any
        // other failed open.
        await LoadDatabaseAsync(() =>
        {
            if (File.Exists(path))
            {
                File.Delete(path); // Replacing an existing file: start clean.
            }
            return _session.CreateNewAsync(path);
        }, path);
    }

    /// <summary>Re-reads the Database's Profiles and picks an active one (same id preferred).</summary>
    private async Task ReloadProfilesAsync()
    {
        // Before any database is open there are no profiles to read.
        if (_session.Profiles == null) return;
        var activeId = ActiveProfile?.Id;
        Profiles.Clear();
        foreach (var profile in await _session.Profiles.GetAllAsync())
        {
            Profiles.Add(profile);
        }
        // Prefer the profile that was active before the reload. When it is gone, or none was
        // active, fall back to the first profile, or to null if the list is empty.
        ActiveProfile = Profiles.FirstOrDefault(p => p.Id == activeId) ?? Profiles.FirstOrDefault();
        _session.ActiveProfile = ActiveProfile;
    }

    private async Task LoadDatabaseAsync(Func<Task> open, string path)
    {
        try
        {
            // Clear any error left over from a previous attempt.
            StatusMessage = null;
            await open();
            DatabaseName = Path.GetFileName(path);
            Profiles.Clear();
            foreach (var profile in await _session.Profiles.GetAllAsync())
            {
                Profiles.Add(profile);
            }
            // A differing value also clears the selected match and re-activates the current
            // workspace. With no profiles, ActiveProfile becomes null.
            ActiveProfile = Profiles.FirstOrDefault();
            // This is set explicitly because the ActiveProfile setter runs OnActiveProfileChanged
            // only when the value differs. If the first profile equals the previous one, the
            // session would not be updated otherwise.
            _session.ActiveProfile = ActiveProfile;
            OnPropertyChanged(nameof(IsDatabaseOpen));
            // The generated setter only raises the change when the value differs, so stepping
            // through null forces Workspaces[0] to activate again even when it was already
            // selected. The null step itself does nothing because the change handler returns early
            // on null.
            SelectedWorkspace = null; // force re-activation of the current workspace
            SelectedWorkspace = Workspaces[0];
        }
        catch (DormedexDatabaseException ex)
        {
            _log.LogWarning(ex, "Rejected database {Path}: {Problem}", path, ex.Problem);
            StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not open database {Path}", path);
            // Errors that are not DormedexDatabaseException get a generic prefix. A
            // DormedexDatabaseException message is shown as-is.
            StatusMessage = "Could not open database: " + ex.Message;
        }
    }

    [ObservableProperty]
    private ViewModelBase _currentContent;

    [ObservableProperty]
    private WorkspaceViewModel _selectedWorkspace;

    /// <summary>The Profile all analyses scope to (switching it swaps the represented kit).</summary>
    [ObservableProperty]
    private DormedexProfile? _activeProfile;

    [ObservableProperty]
    private string? _databaseName;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _globalSearchText;

    /// <summary>
    /// The person chosen as the research scope. Person-scoped workspaces show a marker
    /// while this is set. Empty when no match is selected.
    /// </summary>
    [ObservableProperty]
    private string? _selectedMatchName;

    async partial void OnSelectedWorkspaceChanged(WorkspaceViewModel? value)
    {
        // Null is only a reset step used by LoadDatabaseAsync, so there is nothing to show or
        // activate.
        if (value == null) return;
        CurrentContent = value;
        // This handler is async void, so an exception must be caught here and shown as a status
        // message rather than escape.
        try
        {
            await value.ActivateAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed activating workspace {Workspace}", value.Title);
            StatusMessage = ex.Message;
        }
    }

    async partial void OnActiveProfileChanged(DormedexProfile? value)
    {
        _session.ActiveProfile = value;
        // Switching the represented kit starts the match story over.
        SelectedMatchName = null;
        // This handler is async void too, so a failing activation is shown, not thrown.
        if (SelectedWorkspace != null && _session.IsOpen)
        {
            try
            {
                await SelectedWorkspace.ActivateAsync();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed activating workspace {Workspace}", SelectedWorkspace.Title);
                StatusMessage = ex.Message;
            }
        }
    }

    partial void OnSelectedMatchNameChanged(string? value)
    {
        OnPropertyChanged(nameof(HasSelectedMatch));
        foreach (var ws in Workspaces)
        {
            // The marker appears only on person-scoped workspaces, and only while a match is
            // selected.
            ws.ShowMatchMarker = ws.IsPersonScoped && HasSelectedMatch;
        }
    }
}
