/*
 * Exercises SettingsViewModel on a new database with one active profile. It covers the database
 * info and maintenance commands, the source and status lists, false-positive regions and CSV
 * templates. InitializeAsync creates the file, makes the profile active and activates the view
 * model before each test. DisposeAsync closes the database and removes its folder. The template
 * test also builds an ImportViewModel on the same session to show that saved templates reach the
 * import list.
 */
using Avalonia.Headless.XUnit;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Dna;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Tests.App;

public sealed class SettingsTests : IAsyncLifetime
{
    /// <summary>
    /// A file inside a fresh folder. DisposeAsync deletes that folder through
    /// Path.GetDirectoryName.
    /// </summary>
    private readonly string _path = Path.Combine(TestDb.NewFolder(), "settings.dormedex");
    private readonly DatabaseSession _session = new(new SystemClock(), NullLogger<DatabaseSession>.Instance);
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private SettingsViewModel _vm = null!;

    public async Task InitializeAsync()
    {
        await _session.CreateNewAsync(_path);
        long id = await _session.Profiles.CreateAsync(new ProfileEdit("Me", "ME", null, false));
        _session.ActiveProfile = await _session.Profiles.GetByIdAsync(id);
        _vm = new SettingsViewModel(_session, new NavigationService(), NullLogger<SettingsViewModel>.Instance);
        // Activation fills Info, which the first test reads without loading it again.
        await _vm.ActivateAsync();
    }

    public async Task DisposeAsync()
    {
        await _session.Database!.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);
    }

    // On the UI dispatcher, as in the program: the recompute's progress reports land before its result.
    [AvaloniaFact]
    public async Task Shows_the_database_and_runs_each_maintenance_command()
    {
        Assert.Equal(_path, _vm.Info!.FilePath);
        // A newly created database reports schema version 3.
        Assert.Equal(3, _vm.Info.SchemaVersion);
        Assert.NotEqual("", _vm.SizeDisplay);

        // A new database has no orphaned rows, so the count is 0.
        await _vm.RemoveOrphansCommand.ExecuteAsync(null);
        Assert.StartsWith("Removed 0 orphaned rows", _vm.MaintenanceStatus);
        await _vm.CompactCommand.ExecuteAsync(null);
        Assert.StartsWith("Compacted", _vm.MaintenanceStatus);
        await _vm.RecomputeFamilyGroupsCommand.ExecuteAsync(null);
        Assert.StartsWith("Family groups recomputed", _vm.MaintenanceStatus);
        // IsBusy is cleared again once the recompute has finished.
        Assert.False(_vm.IsBusy);
    }

    [Fact]
    public async Task Adds_edits_and_deletes_a_source_and_a_status_but_keeps_built_in_ones()
    {
        _vm.NewSourceName = "Lab";
        _vm.NewSourceShort = "LB";
        await _vm.SaveSourceCommand.ExecuteAsync(null);
        var source = Assert.Single(_vm.Sources, s => s.Name == "Lab");
        // Editing loads the existing source into the form. The label changes, and the next save
        // updates that source instead of adding one.
        _vm.EditSourceCommand.Execute(source);
        Assert.Equal("Save source", _vm.SourceSaveLabel);
        _vm.NewSourceName = "Lab 2";
        await _vm.SaveSourceCommand.ExecuteAsync(null);
        // Finding the row by its code shows the edit kept the same source rather than adding a
        // second one.
        source = Assert.Single(_vm.Sources, s => s.SourceCode == source.SourceCode);
        Assert.Equal("Lab 2", source.Name);
        // A finished save leaves edit mode.
        Assert.Null(_vm.EditingSourceCode);
        await _vm.DeleteSourceCommand.ExecuteAsync(source);
        Assert.DoesNotContain(_vm.Sources, s => s.SourceCode == source.SourceCode);

        _vm.NewStatusName = "Maybe";
        await _vm.SaveStatusCommand.ExecuteAsync(null);
        var status = Assert.Single(_vm.Statuses, s => s.Name == "Maybe");
        _vm.EditStatusCommand.Execute(status);
        // The hidden flag is changed on the existing status through the same save command.
        _vm.NewStatusHidden = true;
        await _vm.SaveStatusCommand.ExecuteAsync(null);
        Assert.True(Assert.Single(_vm.Statuses, s => s.Name == "Maybe").IsHidden);
        await _vm.DeleteStatusCommand.ExecuteAsync(status);
        Assert.DoesNotContain(_vm.Statuses, s => s.Name == "Maybe");

        // Built-in statuses are the ones with CanDelete false. Deleting one is refused, and the
        // reason appears in ReferenceStatus.
        var builtIn = _vm.Statuses.First(s => !s.CanDelete);
        await _vm.DeleteStatusCommand.ExecuteAsync(builtIn);
        Assert.Contains(_vm.Statuses, s => s.StatusCode == builtIn.StatusCode);
        Assert.Contains("not deleted", _vm.ReferenceStatus);
    }

    [Fact]
    public async Task Adds_refuses_seeds_and_clears_false_positive_regions()
    {
        _vm.NewFpChr = 5;
        _vm.NewFpStart = "";
        _vm.NewFpEnd = "12";
        // An empty start is refused with a message that mentions Mbp, and nothing is added.
        await _vm.AddFalsePositiveCommand.ExecuteAsync(null);
        Assert.Empty(_vm.FalsePositives);
        Assert.Contains("Mbp", _vm.FalsePositiveStatus);

        _vm.NewFpStart = "10";
        await _vm.AddFalsePositiveCommand.ExecuteAsync(null);
        var row = Assert.Single(_vm.FalsePositives);
        // Start and end are typed as text in Mbp and stored as doubles.
        Assert.Equal((5, 10.0, 12.0), (row.Chr, row.StartMbp, row.EndMbp));

        await _vm.SeedDefaultFalsePositivesCommand.ExecuteAsync(null);
        // Seeding adds every default region alongside the one added by hand.
        Assert.Equal(1 + FalsePositiveDefaults.Regions.Count, _vm.FalsePositives.Count);
        await _vm.ClearAllFalsePositivesCommand.ExecuteAsync(null);
        Assert.Empty(_vm.FalsePositives);
    }

    [Fact]
    public async Task Creates_edits_and_deletes_a_csv_template_seen_by_the_import_list()
    {
        var templates = _vm.CsvTemplates;
        // The import view model gets a null file picker, since only its template list is read.
        var import = new ImportViewModel(_session, new NavigationService(), null!, new SystemClock(), NullLogger<ImportViewModel>.Instance);

        templates.NewCommand.Execute(null);
        templates.EditName = "Lab export";
        templates.EditKind = "Segments";
        // Mapping a field to a column is stored as Field=Column text in InputColumns.
        templates.FieldRows.First(r => r.Field == "Chromosome").Column = "2";
        await templates.SaveCommand.ExecuteAsync(null);
        templates.Selected = Assert.Single(templates.Templates);
        Assert.Equal("Chromosome=2", templates.Selected.InputColumns);
        await import.ActivateAsync();
        Assert.Contains(import.CsvTemplates, t => t.Name == "Lab export");

        // Edit loads the selected template back into the form, including its column mapping.
        templates.EditCommand.Execute(null);
        Assert.Equal("2", templates.FieldRows.First(r => r.Field == "Chromosome").Column);
        templates.EditName = "Lab export 2";
        await templates.SaveCommand.ExecuteAsync(null);
        templates.Selected = Assert.Single(templates.Templates);
        Assert.Equal("Lab export 2", templates.Selected.Name);

        await templates.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(templates.Templates);
        // Activating again reloads the import list, which no longer shows the deleted template.
        await import.ActivateAsync();
        Assert.DoesNotContain(import.CsvTemplates, t => t.Name.StartsWith("Lab export"));
    }
}
