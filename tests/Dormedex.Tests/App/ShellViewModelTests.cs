/*
 * Tests MainWindowViewModel with the App's real services through ShellHarness, each test on its
 * own temp folder that await using disposes. The tests cover New and Open, a non-Dormedex file,
 * switching profiles while a person is open, failures shown in StatusMessage, and the dashboard
 * reloading on a people-changed event. Work the view models start without awaiting is waited for
 * with EventuallyAsync, which polls up to 250 times at 20 ms intervals.
 */
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Tests.App;

/// <summary>The shell through MainWindowViewModel and DatabaseSession on temp files.</summary>
public class ShellViewModelTests
{
    [Fact]
    public async Task New_creates_and_opens_a_database_and_open_reopens_it()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync("first.db");

        Assert.True(shell.Main.IsDatabaseOpen);
        Assert.Equal("first.db", shell.Main.DatabaseName);
        // After New, the shell shows the Dashboard and no status message.
        Assert.IsType<DashboardViewModel>(shell.Main.SelectedWorkspace);
        Assert.Null(shell.Main.StatusMessage);

        var id = await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        // Picker.Next still points at first.db, so Open reopens the same file and lists the
        // profile created since.
        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);
        Assert.Contains(shell.Main.Profiles, p => p.Id == id);
        Assert.Equal(shell.Main.ActiveProfile, shell.Session.ActiveProfile);
    }

    [Fact]
    public async Task Open_shows_the_reason_for_a_file_that_is_not_a_dormedex_database()
    {
        await using var shell = new ShellHarness();
        var path = Path.Combine(shell.Dir, "other.db");
        // A plain SQLite file whose only table is unknown to Dormedex.
        await using (var conn = new SqliteConnection("Data Source=" + path))
        {
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE Something (Id INTEGER)";
            await cmd.ExecuteNonQueryAsync();
        }
        shell.Picker.Next = path;

        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);

        Assert.False(shell.Main.IsDatabaseOpen);
        Assert.False(string.IsNullOrEmpty(shell.Main.StatusMessage));
        // A DormedexDatabaseException is shown as it is, without the generic prefix.
        Assert.DoesNotContain("Could not open database", shell.Main.StatusMessage);
    }

    [Fact]
    public async Task Switching_the_profile_scopes_the_session_and_drops_the_working_match()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit B", null, null, false));
        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);
        // CreatePersonAsync returns the new person's id, which RequestPerson takes.
        var person = await shell.Session.PersonAdmin.CreatePersonAsync(shell.Main.Profiles[0].Id, "Ann Match");

        shell.Get<Dormedex.App.Services.NavigationService>().RequestPerson(person);
        // The request is handled without being awaited, so the test waits until HasSelectedMatch
        // turns true.
        await ShellHarness.EventuallyAsync(() => shell.Main.HasSelectedMatch);
        Assert.IsType<PersonViewModel>(shell.Main.SelectedWorkspace);
        // While a match is selected, exactly these three workspaces show the match marker.
        Assert.Equal(["Person", "Chromosome Browser", "Ancestors"],
            shell.Main.Workspaces.Where(w => w.ShowMatchMarker).Select(w => w.Title));

        var second = shell.Main.Profiles.Single(p => p.Name == "Kit B");
        // The checks below run without awaiting, so setting ActiveProfile updates the session and
        // clears the selected match and markers at once.
        shell.Main.ActiveProfile = second;

        Assert.Equal(second.Id, shell.Session.ActiveProfile!.Id);
        Assert.False(shell.Main.HasSelectedMatch);
        Assert.DoesNotContain(shell.Main.Workspaces, w => w.ShowMatchMarker);
    }

    [Fact]
    public async Task Failed_activation_reload_or_replace_shows_in_the_status_instead_of_crashing()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit B", null, null, false));
        await shell.Main.OpenDatabaseCommand.ExecuteAsync(null);
        // Ancestors must be the selected workspace so that switching profiles activates it again.
        shell.Main.SelectedWorkspace = shell.Get<AncestorsViewModel>();
        // Dropping the table makes the Ancestors read fail.
        await shell.Session.Database!.WriteAsync(c => Dapper.SqlMapper.ExecuteAsync(c, "DROP TABLE Ahnentafels"));

        // Switching the profile re-activates the Ancestors workspace, whose read now fails.
        shell.Main.ActiveProfile = shell.Main.Profiles.Single(p => p.Name == "Kit B");
        await ShellHarness.EventuallyAsync(() => shell.Main.StatusMessage != null);
        Assert.Contains("Ahnentafels", shell.Main.StatusMessage);

        shell.Main.StatusMessage = null;
        // Renaming the profiles table makes the profile reload fail when ProfilesChanged is
        // raised.
        await shell.Session.Database!.WriteAsync(c => Dapper.SqlMapper.ExecuteAsync(c, "ALTER TABLE Profiles RENAME TO Kits"));
        shell.Get<Dormedex.App.Services.NavigationService>().RaiseProfilesChanged();
        await ShellHarness.EventuallyAsync(() => shell.Main.StatusMessage != null);
        Assert.Contains("Profiles", shell.Main.StatusMessage);

        // A file that cannot be deleted (a read-only file system) is not replaced by New.
        shell.Picker.Next = "/proc/version";
        await shell.Main.NewDatabaseCommand.ExecuteAsync(null);
        // A failed New gets the generic prefix, unlike the non-Dormedex file in the earlier test.
        Assert.StartsWith("Could not open database", shell.Main.StatusMessage);
    }

    [Fact]
    public async Task Dashboard_counts_the_database_and_reloads_when_people_change()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        var dashboard = shell.Get<DashboardViewModel>();
        // The summary before any profile or person exists, used as the baseline for the counts
        // below.
        await dashboard.ActivateAsync();
        var before = dashboard.Summary!;

        var profile = await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        await shell.Session.PersonAdmin.CreatePersonAsync(profile, "Ann Match");
        await shell.Session.PersonAdmin.CreatePersonAsync(profile, "Bob Match");
        shell.Get<Dormedex.App.Services.NavigationService>().RaisePeopleChanged();

        // A reload replaces Summary with a new object, so a different reference together with
        // IsLoading false means the reload has finished.
        await ShellHarness.EventuallyAsync(() => dashboard.Summary != before && !dashboard.IsLoading);
        // One profile and two persons were added. Each person counts both as a tester and as a
        // match list row.
        Assert.Equal(before.ProfileCount + 1, dashboard.Summary!.ProfileCount);
        Assert.Equal(before.TesterCount + 2, dashboard.Summary.TesterCount);
        Assert.Equal(before.MatchListRowCount + 2, dashboard.Summary.MatchListRowCount);

        // GoTo selects the workspace by its name.
        dashboard.GoTo("Matches");
        Assert.IsType<MatchesViewModel>(shell.Main.SelectedWorkspace);
    }
}
