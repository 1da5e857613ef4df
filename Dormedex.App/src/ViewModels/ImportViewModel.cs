/*
 * Imports genealogy match data into the active profile of the open database from three kinds of
 * input: a CSV file or pasted CSV rows, a SQLite client database, or a GEDCOM file. Each command
 * first checks that a database and profile are open, then asks for a file and builds import
 * options from the bound properties. It then passes a delegate to RunAsync, which shows progress,
 * runs the import, writes an import-history row when the delegate returns a count, and refreshes
 * other views. The session's Database and ActiveProfile are read with null-forgiving operators, so
 * Ready must pass before any of that code runs.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Import;
using Dormedex.Import.Client;
using Dormedex.Import.Csv;
using Dormedex.Import.Gedcom;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// Imports: a AlnoTro client database, a AlnoTro.com CSV export, or
/// a GEDCOM file — all into the active profile. The CSV import backs up
/// the database first.
/// </summary>
public sealed partial class ImportViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession session;
    private readonly NavigationService navigation;
    private readonly IFilePickerService filePicker;
    private readonly IDormedexClock clock;
    private readonly ILogger<ImportViewModel> log;

    public ImportViewModel(
        DatabaseSession session,
        NavigationService navigation,
        IFilePickerService filePicker,
        IDormedexClock clock,
        ILogger<ImportViewModel> log)
    {
        this.session = session;
        this.navigation = navigation;
        this.filePicker = filePicker;
        this.clock = clock;
        this.log = log;
    }

    public override string Title => "Import";
    /// <summary>Built-in templates plus every user template.</summary>
    public override async Task ActivateAsync()
    {
        // Without a template store the list keeps its initial value, the built-in templates only.
        if (session.CsvTemplates is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<CsvTemplateDto> user = await session.CsvTemplates.GetAllAsync();
            // Built-in templates come first and user templates after them. If loading fails, the
            // error is only logged and the previous list stays bound.
            List<CsvTemplate> all = [.. BuiltInTemplates.All];
            all.AddRange(user.Select(CsvTemplate.FromDto));
            CsvTemplates = all;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Loading user CSV templates failed");
        }
    }

    /// <summary>
    /// IsRunning is true only while RunAsync is running. Progress and Summary are the text the view
    /// shows during and after a run.
    /// </summary>
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string progress = "";
    [ObservableProperty] private string summary = "";

    /// <summary>
    /// The default of 7 is applied to both the autosomal and the X minimum, for CSV and
    /// client-database imports alike. GEDCOM import does not use it.
    /// </summary>
    [ObservableProperty] private double minCentimorgans = 7;
    /// <summary>
    /// These toggles are read only by the client-database import. The CSV import takes its single
    /// source from SelectedVendor.
    /// </summary>
    [ObservableProperty] private bool importGedMatch = true;
    [ObservableProperty] private bool importFtdna = true;
    [ObservableProperty] private bool importAncestry = true;
    [ObservableProperty] private bool importMyHeritage = true;
    [ObservableProperty] private bool importTwentyThree = true;

    // --- AlnoTro.com CSV import ---

    [ObservableProperty] private IReadOnlyList<CsvTemplate> csvTemplates = BuiltInTemplates.All;
    /// <summary>
    /// Both CSV commands refuse to run until a template and a vendor are both chosen.
    /// </summary>
    [ObservableProperty] private CsvTemplate? selectedTemplate;
    [ObservableProperty] private CsvVendorOption? selectedVendor;
    [ObservableProperty] private string pasteText = "";

    /// <summary>
    /// Each option's Code is a VendorSource value and becomes the only entry in the CSV import's
    /// Sources set.
    /// </summary>
    public IReadOnlyList<CsvVendorOption> CsvVendors { get; } =
    [
        new("GEDmatch", VendorSource.GedMatch),
        new("FTDNA", VendorSource.Ftdna),
        new("Ancestry", VendorSource.Ancestry),
        new("MyHeritage", VendorSource.MyHeritage),
        new("23andMe", VendorSource.TwentyThreeAndMe),
    ];

    // --- Import actions ---

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        if (!Ready())
        {
            return;
        }

        if (SelectedTemplate is null || SelectedVendor is null)
        {
            Summary = "Choose a template and a company first.";
            return;
        }

        // A null path means the picker was cancelled, so the command returns without changing
        // Summary.
        string? path = await filePicker.PickFileAsync(
            "Open AlnoTro CSV", "CSV file", ["*.csv", "*.txt"]);
        if (path is null)
        {
            return;
        }

        // The picked file belongs to the user, so it is never deleted.
        await RunCsvImportAsync(path, deleteAfter: false);
    }

    [RelayCommand]
    private async Task ImportPastedAsync()
    {
        if (!Ready())
        {
            return;
        }

        if (SelectedTemplate is null || SelectedVendor is null)
        {
            Summary = "Choose a template and a company first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(PasteText))
        {
            Summary = "Paste some rows first.";
            return;
        }

        // The "N" Guid format gives 32 hex digits with no dashes, so each paste gets a unique temp
        // file name. That file is deleted after the run.
        string tempPath = Path.Combine(Path.GetTempPath(), $"dormedex-paste-{Guid.NewGuid():N}.csv");
        await File.WriteAllTextAsync(tempPath, PasteText);
        await RunCsvImportAsync(tempPath, deleteAfter: true);
    }

    private async Task RunCsvImportAsync(string path, bool deleteAfter)
    {
        // Both selections were null-checked by the calling command. They are copied here, before
        // the run starts, so changing the selection mid-import does not affect it.
        int vendor = SelectedVendor!.Code;
        CsvTemplate template = SelectedTemplate!;
        ImportOptions options = new()
        {
            Sources = new HashSet<int> { vendor },
            MinCentimorgans = MinCentimorgans,
            MinXCentimorgans = MinCentimorgans,
            ImportExistingOnly = session.ActiveProfile!.ImportExistingOnly,
        };

        // The template's name becomes the title of the history row.
        await RunAsync(template.Name, async progress =>
        {
            try
            {
                // The backup runs before any rows are written. If it throws, CsvImporter is never
                // called and RunAsync reports the failure, while the finally block still removes a
                // pasted temp file.
                progress.Report("Backing up database…");
                await session.Database!.BackupAsync();
                progress.Report($"Importing {template.Name}…");
                // A profile with no kit person passes 0 as the relative id.
                ImportTally tally = await new CsvImporter().ImportAsync(
                    session.Database!, session.ActiveProfile!.Id,
                    session.ActiveProfile!.RelativeId ?? 0,
                    vendor, template, path, options);
                // A count is always returned here, so every CSV import that completes is recorded
                // in the history, even when it added 0 rows.
                return ($"{tally.Source}: {tally.PeopleCreated:N0} people, " +
                    $"{tally.MatchesLinked:N0} matches, {tally.Segments:N0} segments, " +
                    $"{tally.Icws:N0} ICWs ({tally.Skipped:N0} skipped).", Added(tally));
            }
            finally
            {
                // Deletion runs whether the import succeeded or threw. Its errors are swallowed so
                // that a leftover temp file cannot replace the import's own result or error.
                if (deleteAfter)
                {
                    try { File.Delete(path); }
                    catch { /* best effort */ }
                }
            }
        });
    }

    [RelayCommand]
    private async Task ImportClientDatabaseAsync()
    {
        if (!Ready())
        {
            return;
        }

        string? path = await filePicker.PickFileAsync(
            "Open AlnoTro Client Database", "SQLite database", ["*.db", "*.sqlite"]);
        if (path is null)
        {
            return;
        }

        // Each checked toggle adds its vendor code. The set may end up empty if every toggle is
        // cleared.
        var sources = new HashSet<int>();
        if (ImportGedMatch)
        {
            sources.Add(VendorSource.GedMatch);
        }

        if (ImportFtdna)
        {
            sources.Add(VendorSource.Ftdna);
        }

        if (ImportAncestry)
        {
            sources.Add(VendorSource.Ancestry);
        }

        if (ImportMyHeritage)
        {
            sources.Add(VendorSource.MyHeritage);
        }

        if (ImportTwentyThree)
        {
            sources.Add(VendorSource.TwentyThreeAndMe);
        }

        var options = new ImportOptions
        {
            Sources = sources,
            // One min-cM rule for autosomal and X.
            MinCentimorgans = MinCentimorgans,
            MinXCentimorgans = MinCentimorgans,
            ImportExistingOnly = session.ActiveProfile!.ImportExistingOnly,
        };

        await RunAsync("AlnoTro Client Database", async progress =>
        {
            // Here the importer receives the progress sink itself. On success the history count is
            // summed across sources: for example, tallies of 10 matches, 40 segments and 5 ICWs
            // plus an all-zero tally give 55.
            ImportResult result = await new AlnoTroClientImporter().ImportAsync(
                session.Database!, session.ActiveProfile!.Id, path, options, progress);
            // A failed import is not recorded in the history.
            return (Describe(result), result.Succeeded ? result.Tallies.Sum(Added) : null);
        });
    }

    [RelayCommand]
    private async Task ImportGedcomAsync()
    {
        if (!Ready())
        {
            return;
        }

        string? path = await filePicker.PickFileAsync("Open GEDCOM File", "GEDCOM", ["*.ged", "*.gedcom"]);
        if (path is null)
        {
            return;
        }

        await RunAsync("GEDCOM", async progress =>
        {
            progress.Report("Reading GEDCOM…");
            // Throwing inside the delegate lets RunAsync catch it, so the user sees "Import
            // failed: The active profile has no kit person yet."
            long kit = session.ActiveProfile!.RelativeId
                ?? throw new InvalidOperationException("The active profile has no kit person yet.");
            ImportTally tally = await new GedcomImporter().ImportAsync(
                session.Database!, kit, path);
            if (session.Maintenance is not null)
            {
                // Recomputation is skipped when the session has no maintenance service.
                await session.Maintenance.RecomputeFamilyGroupsAsync(session.ActiveProfile.Id, progress);
            }

            // For a GEDCOM import, MatchesLinked is reported as the number of ancestors.
            return ($"Imported {tally.MatchesLinked:N0} ancestors into the active profile's tree; " +
                "family groups recomputed.", Added(tally));
        });
    }

    // --- Shared plumbing ---

    /// <summary>
    /// Runs one import; one that returns a count adds a row named <paramref name="title"/> to the
    /// active profile's import history.
    /// </summary>
    private async Task RunAsync(string title, Func<IProgress<string>, Task<(string Summary, int? Added)>> work)
    {
        // The profile id is captured before the work starts, so the history row goes to the
        // profile that was active when the import began.
        long profileId = session.ActiveProfile!.Id;
        var stopwatch = Stopwatch.StartNew();
        IsRunning = true;
        Summary = "";
        Progress = "Starting…";
        // Progress<string> posts each report through the synchronization context captured here.
        // When RunAsync is started from the UI thread, Progress is therefore updated on that
        // thread.
        Progress<string> progress = new(m => Progress = m);

        try
        {
            (string result, int? added) = await work(progress);
            // Only a null count skips the history. A count of 0 still writes a row.
            if (added is int count)
            {
                // Elapsed minutes are truncated by the int cast, so a 90-second import is recorded
                // as 1 and anything under a minute as 0.
                await session.Profiles.AddImportHistoryAsync(profileId, title, clock.ImportDate(), count,
                    (int)stopwatch.Elapsed.TotalMinutes);
            }

            Summary = result;
            // Reached only when the work returns without throwing, so other views refresh only
            // then. An import may have linked the kit person, so the profiles are re-read too.
            navigation.RaisePeopleChanged();
            navigation.RaiseProfilesChanged();
        }
        catch (Exception ex)
        {
            // This catch covers failures from both the work and the history write. In either case
            // the refresh events are not raised and the message is shown in Summary.
            log.LogError(ex, "Import failed");
            Summary = $"Import failed: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the view never stays in the running state after a failure.
            IsRunning = false;
            Progress = "";
        }
    }

    private bool Ready()
    {
        // When the check fails, the reason is written to Summary. Callers only need to return.
        if (!session.IsOpen || session.ActiveProfile is null)
        {
            Summary = "Open a database and select a profile first.";
            return false;
        }

        return true;
    }

    /// <summary>The rows an import took: match links, segments, ICWs (and a tree's ancestors).</summary>
    private static int Added(ImportTally tally) => tally.MatchesLinked + tally.Segments + tally.Icws;

    private static string Describe(ImportResult result)
    {
        // A failed result returns only its error text, with no backup line.
        if (!result.Succeeded)
        {
            return $"Import failed: {result.Error}";
        }

        // Sources with nothing new are omitted from the summary.
        IEnumerable<string> lines = result.Tallies
            .Where(t => t.PeopleCreated + t.MatchesLinked + t.Segments + t.Icws > 0)
            .Select(t => $"{t.Source}: {t.PeopleCreated:N0} new people, " +
                $"{t.MatchesLinked:N0} matches, {t.Segments:N0} segments, " +
                $"{t.Icws:N0} ICWs");

        // A vendor that failed is reported by its warning, after the counts.
        string lineText = string.Join("\n", lines.Concat(result.Tallies.SelectMany(t => t.Warnings)));
        // Empty when there are no warnings and no tallies or every one is zero. For example, a
        // tally of 0 people, 0 matches, 0 segments and 0 ICWs is dropped above.
        if (string.IsNullOrEmpty(lineText))
        {
            lineText = "No new data found in the selected database.";
        }

        // Only the file name of the backup is shown, not its full path.
        return lineText + "\n\nBackup saved: " + Path.GetFileName(result.BackupPath);
    }
}

/// <summary>A AlnoTro.com import company option.</summary>
public sealed record CsvVendorOption(string Name, int Code);
