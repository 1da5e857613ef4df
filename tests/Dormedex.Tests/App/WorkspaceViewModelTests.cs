/*
 * Drives ProfilesViewModel and SearchViewModel from the App's services on a new database, with one
 * ShellHarness per test. The profile tests create, rename, reorder and delete kits, including the
 * refusal to delete the last kit. They also add, edit, make primary and delete a kit ID once the
 * profile is linked to a person. The search test runs the global search from the shell, then the
 * advanced search with all and any criteria. Finally it runs a replace that is previewed, applied
 * with a backup and checked by a quick search.
 */
using System.Collections.Specialized;
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;
using Dormedex.Core.Search;

namespace Dormedex.Tests.App;

/// <summary>Profiles and Search workspaces through DatabaseSession on a temp file.</summary>
public class WorkspaceViewModelTests
{
    [Fact]
    public async Task Profiles_create_rename_reorder_and_delete_kits()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        var vm = shell.Get<ProfilesViewModel>();
        // As the bound ListBox does, a reset of the list clears the selection.
        vm.Profiles.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) vm.SelectedProfile = null; };
        await vm.ActivateAsync();
        var start = vm.Profiles.Count;

        await vm.NewProfileCommand.ExecuteAsync(null);
        // Two new kits give a kit to move among the others. The selection follows the newest kit.
        await vm.NewProfileCommand.ExecuteAsync(null);
        Assert.Equal(start + 2, vm.Profiles.Count);
        Assert.Equal("New Kit", vm.SelectedProfile!.Name);

        // Leading and trailing spaces are trimmed when the name is saved.
        vm.EditName = "  Renamed  ";
        var renamed = vm.SelectedProfile!.Id;
        await vm.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("Renamed", (await shell.Session.Profiles.GetByIdAsync(renamed))!.Name);
        // Saving keeps the same kit selected, with the trimmed name in the form.
        Assert.Equal((renamed, "Renamed"), (vm.SelectedProfile!.Id, vm.EditName));

        // The new kit was last, so moving it up leaves it second to last in the stored order.
        await vm.MoveUpCommand.ExecuteAsync(null);
        var ids = (await shell.Session.Profiles.GetAllAsync()).Select(p => p.Id).ToList();
        Assert.Equal(vm.Profiles.Count - 2, ids.IndexOf(renamed));
        await vm.MoveDownCommand.ExecuteAsync(null);
        Assert.Equal(renamed, vm.SelectedProfile!.Id);

        await vm.DeleteProfileCommand.ExecuteAsync(null);
        Assert.DoesNotContain(await shell.Session.Profiles.GetAllAsync(), p => p.Id == renamed);
        while (vm.Profiles.Count > 1) await vm.DeleteProfileCommand.ExecuteAsync(null);
        // Deleting the only kit is refused with a status message, and the kit stays.
        await vm.DeleteProfileCommand.ExecuteAsync(null);
        Assert.Equal("Can't delete the only kit.", vm.Status);
        Assert.Single(await shell.Session.Profiles.GetAllAsync());
    }

    [Fact]
    public async Task Profiles_kit_keys_need_a_kit_person_and_can_be_edited_made_primary_and_deleted()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        var vm = shell.Get<ProfilesViewModel>();
        await vm.NewProfileCommand.ExecuteAsync(null);
        var profile = vm.SelectedProfile!.Id;
        vm.NewKeyVendor = vm.KeyVendors[0];
        vm.NewKeyValue = "A123456";

        // Refused, because the new profile has no linked person yet.
        await vm.SaveKitKeyCommand.ExecuteAsync(null);
        Assert.Equal("This profile has no linked kit person to attach an ID to.", vm.Status);

        var kitPerson = await shell.Session.PersonAdmin.CreatePersonAsync(profile, "Kit Person");
        // Links the profile to the person directly in the Profiles table.
        await shell.Session.Database!.WriteAsync(async conn =>
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Profiles SET RelativeId = $r WHERE Id = $p";
            cmd.Parameters.AddWithValue("$r", kitPerson);
            cmd.Parameters.AddWithValue("$p", profile);
            return await cmd.ExecuteNonQueryAsync();
        });
        // The refused add still cleared the form.
        vm.NewKeyValue = "A123456";
        await vm.SaveKitKeyCommand.ExecuteAsync(null);
        Assert.Equal("Kit ID added.", vm.Status);
        var key = Assert.Single(await shell.Session.Profiles.GetKitKeysAsync(profile));
        Assert.Equal(("A123456", 3, false), (key.Key, key.Source, key.IsPrimary));

        // A display row built by hand from the stored key, in the form the list would show it.
        var shown = new KitKeyDisplay(key.Id, key.Source, "GEDmatch", key.Key, "", false);
        vm.EditKitKeyCommand.Execute(shown);
        Assert.Equal("Save Kit ID", vm.KitKeySaveLabel);
        vm.NewKeyValue = "B999";
        await vm.SaveKitKeyCommand.ExecuteAsync(null);
        // The same id still works after the edit, because an edit updates the key in place.
        await vm.SetPrimaryKitKeyCommand.ExecuteAsync(shown);
        key = Assert.Single(await shell.Session.Profiles.GetKitKeysAsync(profile));
        Assert.Equal(("B999", true), (key.Key, key.IsPrimary));

        await vm.DeleteKitKeyCommand.ExecuteAsync(shown);
        Assert.Empty(await shell.Session.Profiles.GetKitKeysAsync(profile));
    }

    [Fact]
    public async Task Search_global_advanced_and_replace_with_a_backup()
    {
        await using var shell = new ShellHarness();
        await shell.NewDatabaseAsync();
        var profile = await shell.Session.Profiles.CreateAsync(new ProfileEdit("Kit A", null, null, false));
        foreach (var name in new[] { "Ann Smith", "Bob Smithers", "Carl Jones" })
            await shell.Session.PersonAdmin.CreatePersonAsync(profile, name);
        var search = shell.Get<SearchViewModel>();

        // Global search trims the text and matches names that contain it, so Smithers is found
        // too.
        shell.Main.GlobalSearchText = "  Smith ";
        await shell.Main.GlobalSearchCommand.ExecuteAsync(null);
        Assert.Same(search, shell.Main.SelectedWorkspace);
        Assert.Equal(["Ann Smith", "Bob Smithers"], search.Results.Select(r => r.Name));
        Assert.Equal("2 matches", search.ResultSummary);

        search.Criteria[0].Text = "Smith";
        search.Criteria[1].Text = "Bob";
        // With MatchAll on, every filled criterion must match, which leaves one person.
        await search.AdvancedSearchCommand.ExecuteAsync(null);
        Assert.Equal("1 match (all of 2 criteria)", search.ResultSummary);
        // With MatchAll off, any criterion is enough: Smith or Jones finds all three.
        search.MatchAll = false;
        search.Criteria[1].Text = "Jones";
        await search.AdvancedSearchCommand.ExecuteAsync(null);
        Assert.Equal(3, search.Results.Count);

        search.ReplaceField = PersonSearchField.Name;
        search.ReplaceOld = "Smith";
        search.ReplaceNew = "Smyth";
        // Preview only counts the records that contain the text.
        await search.PreviewReplaceCommand.ExecuteAsync(null);
        Assert.Equal("2 records contain “Smith” in Relative Name.", search.ReplaceStatus);
        await search.ApplyReplaceCommand.ExecuteAsync(null);
        // Apply reports how many records changed and the backup it made.
        Assert.StartsWith("Replaced in 2 records. Backup: ", search.ReplaceStatus);

        // The replace also works inside longer names, so Smithers becomes Smythers.
        await search.RunQuickAsync("Smyth");
        Assert.Equal(["Ann Smyth", "Bob Smythers"], search.Results.Select(r => r.Name));
    }
}
