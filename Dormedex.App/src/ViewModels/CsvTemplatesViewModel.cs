/*
 * Edits the user's CSV import templates. It lists them from the session, opens an editor that is
 * blank or seeded from the selected template, and saves or deletes through the session's template
 * store. BeginEdit fills the Edit properties and builds one CsvFieldRow per public static field of
 * CsvField. SaveAsync packs the rows that hold a positive column number into a "Field=Column"
 * string. Every write goes through RunAsync, which reloads Templates afterwards. _editingId
 * carries the edited template's id from BeginEdit to SaveAsync.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Data;
using Dormedex.Import.Csv;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Settings card for the user's CSV templates. Saved templates reach the Import workspace,
/// which reloads its list each time it is shown.
/// </summary>
public sealed partial class CsvTemplatesViewModel : ViewModelBase
{
    private readonly DatabaseSession _session;
    private readonly ILogger _log;

    // The template being edited — 0 = a new one.
    private long _editingId;

    public CsvTemplatesViewModel(DatabaseSession session, ILogger log)
    {
        _session = session;
        _log = log;
    }

    /// <summary>
    /// The names of every CsvImportKind value, offered as choices for EditKind, which is kept as a
    /// string.
    /// </summary>
    public IReadOnlyList<string> Kinds { get; } = Enum.GetNames<CsvImportKind>();

    [ObservableProperty] private IReadOnlyList<CsvTemplateDto> _templates = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private CsvTemplateDto? _selected;

    public bool HasSelection => Selected is not null;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editVendor = "";
    [ObservableProperty] private string _editKind = nameof(CsvImportKind.Relatives);
    [ObservableProperty] private bool _editHasHeader = true;
    [ObservableProperty] private ObservableCollection<CsvFieldRow> _fieldRows = [];

    /// <summary>
    /// Assigning a new list raises a single change for Templates rather than one per item.
    /// </summary>
    public async Task LoadAsync() => Templates = await _session.CsvTemplates.GetAllAsync();

    [RelayCommand]
    private void New() => BeginEdit(0, "", "", nameof(CsvImportKind.Relatives), true);

    [RelayCommand]
    private void Edit()
    {
        // A null Vendor shows as empty, and the column map is parsed back from the stored template
        // by CsvTemplate.FromDto.
        if (Selected is { } t) BeginEdit(t.Id, t.Name, t.Vendor ?? "", t.Kind, t.HasHeaderRow, CsvTemplate.FromDto(t).Columns);
    }

    private void BeginEdit(long id, string name, string vendor, string kind, bool hasHeader,
        IReadOnlyDictionary<string, int>? columns = null)
    {
        _editingId = id;
        EditName = name;
        EditVendor = vendor;
        EditKind = kind;
        EditHasHeader = hasHeader;
        // One row per CsvField; a field the template does not map shows a blank column.
        FieldRows = new(typeof(CsvField).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f =>
            new CsvFieldRow(f.Name) { Column = columns?.TryGetValue(f.Name, out int c) == true ? c.ToString() : "" }));
        // Set last, once every editor field and row is filled.
        IsEditing = true;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Selected is not { } t) return;
        await RunAsync(async () =>
        {
            await _session.CsvTemplates.DeleteAsync(t.Id);
            return $"Deleted {t.Name}.";
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // InputColumns holds "Field=Column" pairs, as CsvTemplate.FromDto reads them.
        string columns = string.Join(",", FieldRows
            .Where(r => int.TryParse(r.Column, out int c) && c > 0)
            .Select(r => $"{r.Field}={r.Column.Trim()}"));
        // Example: a row with Column " 3" becomes "Field=3", while "0", "-2", blank or "abc" are
        // dropped; if every row is dropped, nothing is saved.
        if (EditName.Trim().Length == 0 || columns.Length == 0)
        {
            Status = "A template needs a name and at least one column.";
            return;
        }

        await RunAsync(async () =>
        {
            await _session.CsvTemplates.SaveAsync(new CsvTemplateDto(
                _editingId, EditName.Trim(), EditKind, EditHasHeader, columns, EditVendor.Trim()));
            // Cleared only after the save returns, so a failed save leaves the editor open with
            // the error in Status.
            IsEditing = false;
            return $"Saved {EditName.Trim()}.";
        });
    }

    [RelayCommand]
    private void Cancel() => IsEditing = false;

    /// <summary>
    /// While no database is open the work is skipped and Status is left as it was; if the reload
    /// after a successful change throws, the failure message replaces the success text.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> work)
    {
        if (!_session.IsOpen) return;
        try
        {
            Status = await work();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "CSV template change failed");
            Status = $"Failed: {ex.Message}";
        }
    }
}

/// <summary>One row of the template editor: a field and the 1-based column that holds it (blank = not mapped).</summary>
public sealed partial class CsvFieldRow(string field) : ObservableObject
{
    public string Field { get; } = field;

    /// <summary>
    /// Kept as text so a blank cell means unmapped; SaveAsync parses it.
    /// </summary>
    [ObservableProperty] private string _column = "";
}
