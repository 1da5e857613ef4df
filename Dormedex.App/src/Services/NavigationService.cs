namespace Dormedex.App.Services;

/// <summary>Cross-workspace messages: open a person, switch workspace, profiles or people changed.</summary>
public sealed class NavigationService
{
    public event EventHandler<long>? PersonRequested;
    public event EventHandler? ProfilesChanged;
    public event EventHandler<string>? WorkspaceRequested;
    public event EventHandler? PeopleChanged;

    public void RequestPerson(long relativeId) => PersonRequested?.Invoke(this, relativeId);
    public void RaiseProfilesChanged() => ProfilesChanged?.Invoke(this, EventArgs.Empty);
    public void RaisePeopleChanged() => PeopleChanged?.Invoke(this, EventArgs.Empty);
    public void RequestWorkspace(string title) => WorkspaceRequested?.Invoke(this, title);
}
