/*
 * Drives a research screen where the user picks a family group from a filterable list, edits a
 * free-text narrative for it and confirms members against it. ActivateAsync loads the groups and
 * narrative templates for the active profile. Selecting a group triggers LoadGroupAsync, which
 * clears and then refills the narrative and the member list. The insert commands append generated
 * text to Narrative without persisting it; only SaveNarrativeAsync stores it. Most database
 * commands go through RunAsync, which sets IsBusy and turns exceptions into a log entry and a
 * status message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Data;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// Research canvas. Family groups listing →
/// per-group working narrative → member list to confirm.
/// The narrative saves per group.
/// </summary>
public sealed partial class ResearchViewModel : WorkspaceViewModel
{
    private readonly DatabaseSession _session;
    private readonly IFilePickerService _filePicker;
    private readonly ILogger<ResearchViewModel> _log;

    [ObservableProperty] private ObservableCollection<MrcaGroupRow> _groups = new();
    [ObservableProperty] private string _groupFilter = "";
    /// <summary>
    /// Unfiltered list from the last activation. Groups is rebuilt from it on each filter change,
    /// so typing in the filter never re-queries the database.
    /// </summary>
    private IReadOnlyList<MrcaGroupRow> _allGroups = Array.Empty<MrcaGroupRow>();
    [ObservableProperty] private NarrativeTemplate? _selectedTemplate;
    [ObservableProperty] private string _templateName = "";
    [ObservableProperty] private MrcaGroupRow? _selectedGroup;
    [ObservableProperty] private MrcaMemberRow? _selectedMember;
    [ObservableProperty] private string _narrative = "";
    [ObservableProperty] private string _memberMrcaNote = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    public override string Title => "Research";
    public ObservableCollection<MrcaMemberRow> Members { get; } = new();
    public ObservableCollection<NarrativeTemplate> Templates { get; } = new();

    public ResearchViewModel(DatabaseSession session, IFilePickerService filePicker, ILogger<ResearchViewModel> log)
    {
        _session = session;
        _filePicker = filePicker;
        _log = log;
    }

    public override async Task ActivateAsync()
    {
        // With no analysis service or active profile the screen stays as it was, with no status
        // message.
        if (_session.Analysis is null || _session.ActiveProfile is null) return;
        var sw = Stopwatch.StartNew();
        try
        {
            _allGroups = await _session.Analysis.GetMrcaGroupsAsync(_session.ActiveProfile.Id);
            // Runs after the new list is assigned so the filter text already typed applies to the
            // fresh data.
            ApplyGroupFilter();
            Status = _allGroups.Count == 0
                ? "No family groups yet — run “Recompute family groups” in Settings first."
                : $"{_allGroups.Count:N0} family groups.";
            // Shares the try block, so a template failure is logged as a group-load failure after
            // Status has already been set.
            await LoadTemplatesAsync();
            _log.LogInformation("Research loaded {Count:N0} family groups in {Ms} ms", _allGroups.Count, sw.ElapsedMilliseconds);
        }
        catch (Exception ex) { _log.LogError(ex, "Research load groups failed"); }
    }

    partial void OnGroupFilterChanged(string value) => ApplyGroupFilter();

    private void ApplyGroupFilter()
    {
        // A null or whitespace-only filter shows every group. Otherwise, for example, "  smith "
        // matches "Smith family" because the text is trimmed and compared ignoring case.
        var f = GroupFilter?.Trim();
        IEnumerable<MrcaGroupRow> src = string.IsNullOrEmpty(f)
            ? _allGroups
            : _allGroups.Where(g => g.GroupName.Contains(f, StringComparison.OrdinalIgnoreCase));
        Groups = new ObservableCollection<MrcaGroupRow>(src);
    }

    private async Task LoadTemplatesAsync()
    {
        if (_session.Documentation is null) return;
        Templates.Clear();
        foreach (var t in await _session.Documentation.GetTemplatesAsync()) Templates.Add(t);
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        // Without a template name the command does nothing and sets no status.
        if (_session.Documentation is null || string.IsNullOrWhiteSpace(TemplateName)) return;
        await RunAsync(async () =>
        {
            // The current narrative text becomes the template body.
            await _session.Documentation.SaveTemplateAsync(TemplateName.Trim(), Narrative);
            await LoadTemplatesAsync();
            Status = $"Saved template “{TemplateName.Trim()}”.";
        });
    }

    [RelayCommand]
    private async Task ExportNarrativeAsync()
    {
        // A whitespace-only narrative counts as empty.
        if (string.IsNullOrWhiteSpace(Narrative)) { Status = "Nothing to export."; return; }
        // Slashes become hyphens, so "Smith/Jones" suggests "Smith-Jones.txt". With no group
        // selected the suggestion is "narrative.txt".
        var suggested = (SelectedGroup?.GroupName ?? "narrative").Replace('/', '-');
        var path = await _filePicker.PickFileToSaveAsync("Export narrative", suggested + ".txt", "txt");
        // A null path means the picker was cancelled, and the status is left unchanged.
        if (path is null) return;
        try { await File.WriteAllTextAsync(path, Narrative); Status = $"Exported to {Path.GetFileName(path)}."; }
        catch (Exception ex) { _log.LogError(ex, "Export narrative failed"); Status = "Export failed — see log."; }
    }

    [RelayCommand]
    private void InsertTemplate()
    {
        if (SelectedTemplate is null) return;
        // Joins the template to existing text with a blank line. The stored narrative is untouched
        // until SaveNarrativeAsync runs.
        Narrative = string.IsNullOrEmpty(Narrative) ? SelectedTemplate.Content : Narrative + "\n\n" + SelectedTemplate.Content;
        Status = "Template inserted — remember to Save.";
    }

    /// <summary>
    /// Fire-and-forget: the setter cannot await, so load failures are caught and logged inside
    /// LoadGroupAsync rather than surfacing here. A load that finishes after the selection moved on
    /// leaves the lists to the newer one.
    /// </summary>
    partial void OnSelectedGroupChanged(MrcaGroupRow? value) => _ = LoadGroupAsync(value);

    private async Task LoadGroupAsync(MrcaGroupRow? group)
    {
        // The reset comes before the null checks, so deselecting a group still empties the
        // narrative and member panes.
        Narrative = "";
        Members.Clear();
        SelectedMember = null;
        if (group is null || _session.Analysis is null || _session.Documentation is null || _session.ActiveProfile is null) return;
        try
        {
            // Both reads finish before the staleness check below, so a superseded load still
            // queries the database but changes nothing.
            var doc = await _session.Documentation.GetForGroupAsync(_session.ActiveProfile.Id, group.GroupName);
            var members = await _session.Analysis.GetMrcaGroupMembersAsync(_session.ActiveProfile.Id, group.GroupName);
            // Another group selected meanwhile wins: its own load fills the narrative and list.
            if (!ReferenceEquals(group, SelectedGroup)) return;
            // A group with no stored document starts with an empty narrative.
            Narrative = doc?.Content ?? "";
            foreach (var m in members)
                Members.Add(m);
        }
        catch (Exception ex) { _log.LogError(ex, "Research load group failed"); }
    }

    /// <summary>
    /// Copies the note into an editable field. Edits stay there and reach the database only when
    /// ConfirmMrcaAsync writes them.
    /// </summary>
    partial void OnSelectedMemberChanged(MrcaMemberRow? value) => MemberMrcaNote = value?.MrcaNote ?? "";

    [RelayCommand]
    private async Task SaveNarrativeAsync()
    {
        if (_session.Documentation is null || SelectedGroup is null || _session.ActiveProfile is null) return;
        await RunAsync(async () =>
        {
            // Overwrites the stored narrative for this group with the current text.
            await _session.Documentation.SaveForGroupAsync(_session.ActiveProfile.Id, SelectedGroup.GroupName, Narrative);
            Status = "Narrative saved.";
        });
    }

    [RelayCommand]
    private async Task InsertLinesOfAscentAsync()
    {
        if (_session.Analysis is null || SelectedGroup is null || _session.ActiveProfile is null) return;
        await RunAsync(async () =>
        {
            var rows = await _session.Analysis.GetGroupAncestorsAsync(_session.ActiveProfile.Id, SelectedGroup.GroupName);
            var sb = new System.Text.StringBuilder(Narrative);
            // The two AppendLine calls put a blank line between the existing text and the new
            // block.
            if (Narrative.Length > 0) sb.AppendLine().AppendLine();
            sb.AppendLine($"Lines of ascent for {SelectedGroup.GroupName}:");
            foreach (var r in rows)
            {
                // Keeps only the years that are present, so 1820 and 1885 give "1820–1885", a
                // birth year alone gives "1820", and no years gives an empty string, which drops
                // the comma part below.
                var dates = string.Join("–", new[] { r.BirthYear?.ToString(), r.DeathYear?.ToString() }.Where(x => x is not null));
                sb.AppendLine($"  • {r.RelativeName}: {r.AncestorName} (seq {r.Seq}, {r.Side}{(dates.Length > 0 ? ", " + dates : "")})");
            }
            Narrative = sb.ToString();
            Status = $"Inserted {rows.Count} ancestor lines — remember to Save.";
        });
    }

    [RelayCommand]
    private async Task InsertTimelineAsync()
    {
        if (_session.Analysis is null || SelectedGroup is null || _session.ActiveProfile is null) return;
        await RunAsync(async () =>
        {
            var rows = await _session.Analysis.GetGroupTimelineAsync(_session.ActiveProfile.Id, SelectedGroup.GroupName);
            // Unlike lines of ascent, an empty result adds no heading and leaves the narrative
            // unchanged.
            if (rows.Count == 0) { Status = "No dated events found for this group."; return; }
            var sb = new System.Text.StringBuilder(Narrative);
            if (Narrative.Length > 0) sb.AppendLine().AppendLine();
            sb.AppendLine($"Timeline for {SelectedGroup.GroupName}:");
            foreach (var r in rows)
                sb.AppendLine($"  {r.BirthYear?.ToString() ?? "?"}  {r.AncestorName}: {r.EventSummary}");
            Narrative = sb.ToString();
            Status = $"Inserted {rows.Count} events — remember to Save.";
        });
    }

    [RelayCommand]
    private async Task ConfirmMrcaAsync()
    {
        if (_session.PersonWrite is null || SelectedGroup is null || SelectedMember is null || _session.ActiveProfile is null) return;
        await RunAsync(async () =>
        {
            // Writes the selected group name and the edited note onto the member's match record.
            await _session.PersonWrite.UpdateMatchInfoAsync(_session.ActiveProfile.Id, SelectedMember.RelativeId,
                new MatchInfoEdit(null, null, SelectedGroup.GroupName, MemberMrcaNote));
            Status = $"Confirmed {SelectedMember.Name} → {SelectedGroup.GroupName}.";
            // Reloads the member list to show the change. It also replaces Narrative with the
            // stored document, so any unsaved narrative edits are replaced.
            await LoadGroupAsync(SelectedGroup);
        });
    }

    [RelayCommand]
    private async Task MarkMrcaStatusAsync()
    {
        // Needs only a selected member, not a group or an active profile.
        if (_session.PersonWrite is null || SelectedMember is null) return;
        await RunAsync(async () =>
        {
            await _session.PersonWrite.UpdatePersonAsync(SelectedMember.RelativeId,
                new PersonEdit(5, null, null, null, null, null, null, null, null));   // 5 = MRCA-confirmed
            Status = $"{SelectedMember.Name} marked as MRCA-confirmed.";
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // The finally block clears IsBusy even when the action throws. Exceptions are caught here,
        // so the calling commands never see them, and success messages come from inside the action
        // itself.
        IsBusy = true;
        try { await action(); }
        catch (Exception ex) { _log.LogError(ex, "Research operation failed"); Status = "Operation failed — see log."; }
        finally { IsBusy = false; }
    }
}
