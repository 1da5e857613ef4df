using Dormedex.App.Services;

namespace Dormedex.App.ViewModels;

/// <summary>Placeholder until the Chromosome Browser and Ancestors issue: only what the shell calls.</summary>
public sealed partial class ChromosomeBrowserViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;

    public ChromosomeBrowserViewModel(DatabaseSession session, NavigationService navigation)
    {
        _session = session;
        _navigation = navigation;
    }

    public override string Title => "Chromosome Browser";
    public override bool IsPersonScoped => true;

    public void ClearScope() { }
}
