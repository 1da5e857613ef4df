using CommunityToolkit.Mvvm.ComponentModel;

namespace Dormedex.App.ViewModels;

/// <summary>
/// One entry of the top navigation. The title is what the nav shows and what the Dashboard
/// tiles and <see cref="Services.NavigationService.RequestWorkspace"/> name.
/// </summary>
public abstract partial class WorkspaceViewModel : ViewModelBase
{
    public abstract string Title { get; }

    /// <summary>Person-scoped workspaces follow the working match (Person, Chromosome Browser, Ancestors).</summary>
    public virtual bool IsPersonScoped => false;

    /// <summary>Shown beside the title while a match is the working scope.</summary>
    [ObservableProperty]
    private bool _showMatchMarker;

    /// <summary>Called each time the workspace is shown, and again when the active profile changes.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;
}
