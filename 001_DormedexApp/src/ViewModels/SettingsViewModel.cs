using Dormedex.App.Services;

namespace Dormedex.App.ViewModels;

/// <summary>Placeholder until the Settings issue.</summary>
public sealed partial class SettingsViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;

    public SettingsViewModel(DatabaseSession session, NavigationService navigation)
    {
        _session = session;
        _navigation = navigation;
    }

    public override string Title => "Settings";
}
