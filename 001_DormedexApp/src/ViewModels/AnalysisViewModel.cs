using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;

namespace Dormedex.App.ViewModels;

/// <summary>Placeholder until the Analysis issue: only what the shell calls.</summary>
public sealed partial class AnalysisViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;

    public AnalysisViewModel(DatabaseSession session, NavigationService navigation)
    {
        _session = session;
        _navigation = navigation;
    }

    public override string Title => "Analysis";

    [RelayCommand]
    private Task RunTriangulationAsync() => Task.CompletedTask;

    [RelayCommand]
    private Task BuildMatrixAsync() => Task.CompletedTask;
}
