/*
 * Wraps one group row for a tree view: name, count and total are read from the row, members load
 * through the injected loader the first time the node expands, and color edits go out through the
 * injected setter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dormedex.Core.Data;

namespace Dormedex.App.ViewModels;

public sealed partial class MrcaGroupNodeViewModel : ObservableObject
{
    private readonly MrcaGroupRow _group;
    private readonly Func<string, Task<IReadOnlyList<MrcaMemberRow>>> _loadMembers;
    private readonly Func<string, string?, Task> _setColor;

    public MrcaGroupNodeViewModel(
        MrcaGroupRow group,
        Func<string, Task<IReadOnlyList<MrcaMemberRow>>> loadMembers,
        Func<string, string?, Task> setColor)
    {
        _group = group;
        _loadMembers = loadMembers;
        _setColor = setColor;
        Members = new ObservableCollection<MrcaMemberRow>();
        // Sets the field directly, so the initial color is not sent back through the setter.
        _colorHex = _group.ColorHex;
    }

    public string GroupName => _group.GroupName;
    public int MemberCount => _group.MemberCount;
    public double TotalCm => _group.TotalCm;

    public ObservableCollection<MrcaMemberRow> Members { get; }

    private bool _loaded;

    private async Task LoadMembersAsync()
    {
        // Set before awaiting, so re-expanding mid-load starts no second load; a failed load is
        // never retried.
        _loaded = true;
        foreach (var m in await _loadMembers(GroupName)) Members.Add(m);
    }

    [ObservableProperty] private string? _colorHex;
    /// <summary>
    /// Not awaited; failures from the setter are not observed here.
    /// </summary>
    partial void OnColorHexChanged(string? value) => _ = _setColor(GroupName, value);

    [ObservableProperty] private bool _isExpanded;
    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_loaded) _ = LoadMembersAsync();
    }
}
