/*
 * Shows and edits one relative chosen by id. ShowPersonAsync stores the id, and LoadAsync reads
 * the name, segments, ICWs, notes, links and, when a profile is active, the MRCA data. Fill then
 * replaces everything bound to the view. _relativeId is the state every person command checks;
 * ClearPerson and a closed session empty the view through Fill with no data. The add and save
 * commands write and then reload, while the delete commands remove the item locally and
 * UseTreeGroupAsync sets FamilyGroup in place. LoadAsync rechecks the id after its reads, so
 * overlapping loads leave only the latest request shown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Services;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>
/// The Person workspace: the working match's segments, in-common-with matches, notes, links, MRCA
/// note, family group and tree groups.
/// </summary>
public sealed partial class PersonViewModel : WorkspaceViewModel
{
    /// <summary>The strongest ICWs shown.</summary>
    private const int IcwLimit = 200;

    private readonly DatabaseSession _session;
    private readonly NavigationService _navigation;
    private readonly ILogger<PersonViewModel> _log;
    private long? _relativeId;

    public PersonViewModel(DatabaseSession session, NavigationService navigation, ILogger<PersonViewModel> log)
    {
        _session = session;
        _navigation = navigation;
        _log = log;
    }

    public override string Title => "Person";
    public override bool IsPersonScoped => true;

    /// <summary>
    /// Fill clears and refills these; only the delete commands remove single items between loads.
    /// </summary>
    public ObservableCollection<DormedexSegment> Segments { get; } = new();
    public ObservableCollection<IcwRowViewModel> Icws { get; } = new();
    public ObservableCollection<DormedexNote> Notes { get; } = new();
    public ObservableCollection<DormedexLink> Links { get; } = new();
    public ObservableCollection<string> TreeGroups { get; } = new();

    [ObservableProperty] private string? _displayName;
    [ObservableProperty] private string? _mrcaNote;
    [ObservableProperty] private string? _familyGroup;
    [ObservableProperty] private DormedexNote? _selectedNote;
    [ObservableProperty] private string? _noteText;
    [ObservableProperty] private string? _linkUrl;
    [ObservableProperty] private string? _linkKind;

    /// <summary>
    /// The id is stored before the load starts, so a later call replaces it and an earlier load
    /// still running discards its results.
    /// </summary>
    public async Task ShowPersonAsync(long relativeId)
    {
        _relativeId = relativeId;
        await LoadAsync();
    }

    public void ClearPerson()
    {
        _relativeId = null;
        // Empty data clears the name, MRCA note, family group and tree groups as well as the lists
        // and the note editor.
        Fill(null, [], [], [], [], null);
    }

    /// <summary>Shown again or the profile switched: the MRCA note and family group are per profile.</summary>
    public override Task ActivateAsync() => LoadAsync();

    /// <summary>Selecting a note puts its text in the editor, for Save.</summary>
    partial void OnSelectedNoteChanged(DormedexNote? value) => NoteText = value?.Text;

    [RelayCommand]
    private async Task DeleteNoteAsync(DormedexNote? note)
    {
        if (note is null) return;
        await _session.NoteLinkWrite.DeleteNoteAsync(note.Id);
        // Removing the item locally instead of reloading leaves NoteText and the other lists
        // untouched.
        Notes.Remove(note);
    }

    [RelayCommand]
    private async Task DeleteLinkAsync(DormedexLink? link)
    {
        if (link is null) return;
        await _session.NoteLinkWrite.DeleteLinkAsync(link.Id);
        Links.Remove(link);
    }

    /// <summary>The chosen tree group becomes the match's family group under the active profile.</summary>
    [RelayCommand]
    private async Task UseTreeGroupAsync(string? group)
    {
        // Without a group, a shown person and an active profile, nothing is written.
        if (group is null || _relativeId is not long rid || _session.ActiveProfile is not { } profile) return;
        await _session.PersonWrite.UpdateMatchInfoAsync(profile.Id, rid, new MatchInfoEdit(FamilyGroup: group));
        // Set only after the write returns, so if the write throws, FamilyGroup keeps its old
        // value.
        FamilyGroup = group;
    }

    [RelayCommand]
    private async Task AddNoteAsync()
    {
        if (_relativeId is not long rid || string.IsNullOrWhiteSpace(NoteText)) return;
        await _session.NoteLinkWrite.AddNoteAsync(rid, NoteText.Trim());
        // The reload ends in Fill, which clears NoteText, emptying the editor after the add.
        await LoadAsync();
    }

    /// <summary>Replaces the selected note's text with the editor's.</summary>
    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        // The note is found by its own id, so no shown person or profile is needed here.
        if (SelectedNote is null || string.IsNullOrWhiteSpace(NoteText)) return;
        await _session.NoteLinkWrite.UpdateNoteAsync(SelectedNote.Id, NoteText.Trim());
        await LoadAsync();
    }

    [RelayCommand]
    private async Task AddLinkAsync()
    {
        if (_relativeId is not long rid || _session.ActiveProfile is not { } profile || string.IsNullOrWhiteSpace(LinkUrl)) return;
        await _session.NoteLinkWrite.AddLinkAsync(profile.Id, rid, LinkUrl.Trim(), LinkKind?.Trim() ?? "");
        // Both inputs are cleared before the reload.
        LinkUrl = LinkKind = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Captured before any await, so the check after the reads compares against the request
        // this load began with.
        var id = _relativeId;
        if (id is not long rid || !_session.IsOpen)
        {
            // A closed session also forgets the person, because ClearPerson drops _relativeId.
            ClearPerson();
            return;
        }
        try
        {
            var person = await _session.Person.GetByIdAsync(rid);
            var segments = await _session.PersonDetail.GetSegmentsAsync(rid);
            var icws = await _session.PersonDetail.GetIcwAsync(rid, IcwLimit);
            var notes = await _session.PersonDetail.GetNotesAsync(rid);
            var links = await _session.PersonDetail.GetLinksAsync(rid);
            // Without an active profile mrca stays null, so the MRCA note, family group and tree
            // groups show empty.
            var mrca = _session.ActiveProfile is { } profile ? await _session.PersonDetail.GetMrcaAsync(profile.Id, rid) : null;
            // Another person asked for meanwhile wins: its own load fills the lists.
            if (_relativeId != id) return;
            // Example: ShowPersonAsync(5) and then ShowPersonAsync(9) while 5's reads are pending;
            // the load for 5 sees 9 and returns, and only 9's data is filled.
            Fill(person?.Name, segments, icws, notes, links, mrca);
        }
        catch (Exception ex)
        {
            // ShowPersonAsync runs from an async void event handler: nothing above may throw.
            _log.LogError(ex, "Load person {RelativeId} failed", rid);
        }
    }

    private void Fill(string? name, IReadOnlyList<DormedexSegment> segments, IReadOnlyList<DormedexIcwRow> icws,
        IReadOnlyList<DormedexNote> notes, IReadOnlyList<DormedexLink> links, RelativeMrca? mrca)
    {
        DisplayName = name;
        Segments.Clear();
        foreach (var s in segments) Segments.Add(s);
        Icws.Clear();
        // Each row gets the navigation service so that opening it requests that relative.
        foreach (var i in icws) Icws.Add(new IcwRowViewModel(i, _navigation));
        Notes.Clear();
        foreach (var n in notes) Notes.Add(n);
        Links.Clear();
        foreach (var l in links) Links.Add(l);
        MrcaNote = mrca?.MrcaNote;
        FamilyGroup = mrca?.FamilyGroup;
        TreeGroups.Clear();
        // A null mrca or a null TreeGroups leaves the list empty.
        foreach (var g in mrca?.TreeGroups ?? []) TreeGroups.Add(g);
        // Cleared after the note list is rebuilt, so the editor starts empty after every fill.
        NoteText = null;
    }
}
