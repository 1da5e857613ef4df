using Dormedex.App.Services;

namespace Dormedex.App.ViewModels;

/// <summary>Placeholder until the Matches and Person issue: only what the shell calls.</summary>
public sealed partial class PersonViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;

    public PersonViewModel(DatabaseSession session, NavigationService navigation)
    {
        _session = session;
        _navigation = navigation;
    }

    public override string Title => "Person";
    public override bool IsPersonScoped => true;

    public string? DisplayName { get; private set; }

    public Task ShowPersonAsync(long relativeId)
    {
        DisplayName = "Person " + relativeId;
        OnPropertyChanged(nameof(DisplayName));
        return Task.CompletedTask;
    }

    public void ClearPerson()
    {
        DisplayName = null;
        OnPropertyChanged(nameof(DisplayName));
    }
}
