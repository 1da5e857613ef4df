using CommunityToolkit.Mvvm.ComponentModel;
using Dormedex.App.Services;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>The landing workspace: the open database's counts, each tile leading to its workspace.</summary>
public sealed partial class DashboardViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<DashboardViewModel> _log;

    public DashboardViewModel(DatabaseSession session, NavigationService navigation, ILogger<DashboardViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
        _navigation.PeopleChanged += async (_, _) => await ActivateAsync();
    }

    public override string Title => "Dashboard";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private DatabaseSummary? _summary;

    /// <summary>Runs on show and when the active profile changes (MainWindowViewModel re-activates it).</summary>
    public override async Task ActivateAsync()
    {
        if (!_session.IsOpen) return;
        IsLoading = true;
        try { Summary = await _session.Profiles.GetSummaryAsync(); }
        catch (Exception ex) { _log.LogError(ex, "Loading the dashboard summary failed"); }
        finally { IsLoading = false; }
    }

    /// <summary>Opens the workspace a tile names (its Tag is a workspace title).</summary>
    public void GoTo(string workspace) => _navigation.RequestWorkspace(workspace);
}
