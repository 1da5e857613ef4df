using Dormedex.App.Services;

namespace Dormedex.App.ViewModels;

/// <summary>Placeholder until the Chromosome Browser and Ancestors issue: only what the shell calls.</summary>
public sealed partial class AncestorsViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;

    public AncestorsViewModel(DatabaseSession session, NavigationService navigation)
    {
        _session = session;
        _navigation = navigation;
    }

    public override string Title => "Ancestors";
    public override bool IsPersonScoped => true;

    public Task ShowOwnerAsync(long relativeId, string? displayName) => Task.CompletedTask;

    public void ClearOwner() { }
}
