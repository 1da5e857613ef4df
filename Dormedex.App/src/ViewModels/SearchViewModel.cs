using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Data;
using Dormedex.Core.Search;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// Person search plus mass-entry "replace all". Search supports a field scope or a name-first
/// ranked scan; replace uses the exact casing you typed and always takes a backup snapshot first.
/// </summary>
public sealed partial class SearchViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<SearchViewModel> _log;

    public SearchViewModel(DatabaseSession session, NavigationService navigation, ILogger<SearchViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
        Results = new ObservableCollection<PersonSearchHit>();
        // The form starts with two empty rows. Blank rows are skipped when searching.
        Criteria = new ObservableCollection<SearchCriterionViewModel>
        {
            new SearchCriterionViewModel(),
            new SearchCriterionViewModel(),
        };
    }

    public override string Title => "Search";

    /// <summary>Searchable people columns, for the UI.</summary>
    public IReadOnlyList<PersonSearchField> Fields => PersonSearchField.All;

    /// <summary>Free text to search for.</summary>
    [ObservableProperty]
    private string _query = "";

    /// <summary>Field to scope the search; ignored when <see cref="UseFieldScope"/> is off.</summary>
    [ObservableProperty]
    private PersonSearchField _field = PersonSearchField.Name;

    /// <summary>On: search just <see cref="Field"/>. Off: every field at once (name-first ranking).</summary>
    [ObservableProperty]
    private bool _useFieldScope;

    [ObservableProperty]
    private string _resultSummary = "";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Matches (also shown as a live list in the UI).</summary>
    public ObservableCollection<PersonSearchHit> Results { get; }

    /// <summary>Selecting a result opens that person.</summary>
    public PersonSearchHit? SelectedResult
    {
        get => null;
        set
        {
            // A null value, such as a cleared selection, is ignored. Only a real hit opens a
            // person.
            if (value is not null)
            {
                _navigation.RequestPerson(value.RelativeId);
            }
        }
    }

    /// <summary>Run a search from the global title-bar search box (no field scope).</summary>
    public async Task RunQuickAsync(string text)
    {
        Query = text;
        // Scope is forced off so a field chosen earlier on this screen does not narrow a title-bar
        // search.
        UseFieldScope = false;
        await SearchAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank query returns before clearing, so the previous results and summary stay on
        // screen.
        if (_session.Search is null || string.IsNullOrWhiteSpace(Query))
        {
            return;
        }

        IsBusy = true;
        // Old hits are cleared before the search runs, so a failed search shows an empty list
        // beside the failure message rather than stale matches.
        Results.Clear();
        try
        {
            var hits = UseFieldScope
                ? await _session.Search.SearchAsync(Field, Query.Trim())
                : await _session.Search.QuickSearchAsync(Query.Trim());
            foreach (var hit in hits)
            {
                Results.Add(hit);
            }
            // Only exactly one takes the singular: 1 gives "1 match", while 0 and 3 give "0
            // matches" and "3 matches".
            ResultSummary = $"{Results.Count} match{(Results.Count == 1 ? "" : "es")}";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Search failed for {Query}", Query);
            ResultSummary = "Search failed — see log.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- advanced multi-criteria search -----

    /// <summary>The criteria rows you can fill in. Starts with two; add or remove as needed.</summary>
    public ObservableCollection<SearchCriterionViewModel> Criteria { get; }

    /// <summary>On: every criterion must match ("and"). Off: any one is enough ("or").</summary>
    [ObservableProperty]
    private bool _matchAll = true;

    [RelayCommand]
    private void AddCriterion() => Criteria.Add(new SearchCriterionViewModel());

    [RelayCommand]
    private void RemoveCriterion(SearchCriterionViewModel c)
    {
        // This command never removes the last remaining row.
        if (c is not null && Criteria.Count > 1)
        {
            Criteria.Remove(c);
        }
    }

    [RelayCommand]
    private async Task AdvancedSearchAsync()
    {
        if (_session.Search is null)
        {
            return;
        }

        IsBusy = true;
        Results.Clear();
        try
        {
            // Rows with blank text are dropped rather than matched, so an empty row never narrows
            // an "all" search or widens an "any" one.
            var criteria = Criteria
                .Where(c => !string.IsNullOrWhiteSpace(c.Text))
                .Select(c => new SearchCriterion(c.Field, c.Text.Trim()))
                .ToList();
            if (criteria.Count == 0)
            {
                ResultSummary = "Enter at least one criterion.";
                // Returning inside the try still runs the finally, so IsBusy is reset. Results was
                // already cleared above.
                return;
            }
            var hits = await _session.Search.AdvancedSearchAsync(criteria, MatchAll);
            foreach (var hit in hits)
            {
                Results.Add(hit);
            }
            // For example, "3 matches (all of 2 criteria)", where the criteria count covers
            // non-blank rows only.
            ResultSummary = $"{Results.Count} match{(Results.Count == 1 ? "" : "es")} " +
                            $"({(MatchAll ? "all" : "any")} of {criteria.Count} criteria)";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Advanced search failed");
            ResultSummary = "Search failed — see log.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- replace all (mass entry) -----

    [ObservableProperty]
    private PersonSearchField _replaceField = PersonSearchField.Name;

    /// <summary>Text to find (exact, case-sensitive).</summary>
    [ObservableProperty]
    private string? _replaceOld;

    [ObservableProperty]
    private string? _replaceNew;

    /// <summary>Preview count and the result of a replace, shown under the Replace form.</summary>
    [ObservableProperty]
    private string _replaceStatus = "";

    /// <summary>Counts how many records would change, without changing anything.</summary>
    [RelayCommand]
    private async Task PreviewReplaceAsync()
    {
        if (_session.Search is null || string.IsNullOrEmpty(ReplaceOld))
        {
            return;
        }
        // This uses the same field and untrimmed text that ApplyReplaceAsync passes to
        // ReplaceAllAsync, so the preview counts against the same input the replace uses.
        var count = await _session.Search.CountFieldMatchesAsync(ReplaceField, ReplaceOld);
        ReplaceStatus = $"{count} record{(count == 1 ? "" : "s")} contain “{ReplaceOld}” in {ReplaceField.DisplayName}.";
    }

    /// <summary>Backup-then-replace, exact case.</summary>
    [RelayCommand]
    private async Task ApplyReplaceAsync()
    {
        if (_session.Search is null || _session.Database is null || string.IsNullOrEmpty(ReplaceOld))
        {
            return;
        }
        IsBusy = true;
        try
        {
            // The backup is taken before any row changes. If it throws, the catch runs and
            // ReplaceAllAsync is never called, so no replace happens without a snapshot.
            var backup = await _session.Database.BackupAsync();
            // A null ReplaceNew becomes an empty string, so leaving the new text blank deletes
            // every exact match of ReplaceOld from the field.
            var changed = await _session.Search.ReplaceAllAsync(ReplaceField, ReplaceOld, ReplaceNew ?? "");
            ReplaceStatus = $"Replaced in {changed} record{(changed == 1 ? "" : "s")}. " +
                            $"Backup: {Path.GetFileName(backup)}";
            _log.LogInformation(
                "Replace-all in {Field}: '{Old}'→'{New}' changed {Count} rows (backup {Backup})",
                ReplaceField.Column, ReplaceOld, ReplaceNew, changed, backup);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Replace-all failed in {Field}", ReplaceField.Column);
            ReplaceStatus = "Replace failed — see log.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>One row in the advanced-search form: a field and the text to look for in it.</summary>
public sealed partial class SearchCriterionViewModel : ObservableObject
{
    /// <summary>Searchable people columns, for the dropdown.</summary>
    public IReadOnlyList<PersonSearchField> Fields => PersonSearchField.All;

    [ObservableProperty] private PersonSearchField _field = PersonSearchField.Name;

    [ObservableProperty] private string _text = "";
}
