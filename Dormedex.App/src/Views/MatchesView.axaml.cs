using System;
using Avalonia.Controls;
using Avalonia.Input;
using Dormedex.App.ViewModels;
using Dormedex.Core.Model;

namespace Dormedex.App.Views;

public partial class MatchesView : UserControl
{
    public MatchesView() => InitializeComponent();

    /// <summary>
    /// Header click → call the view-model's async sort. We cancel the
    /// default synchronous sort so the observable result set replaces
    /// the DataGrid's items source instead of being sorted client-side.
    /// </summary>
    private void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        // Set before any check, so untagged columns (Side, Source, Status) never sort on header
        // click.
        e.Handled = true;
        if (DataContext is not MatchesViewModel vm) return;
        if (e.Column.Tag is string tag
            && Enum.TryParse<MatchSortColumn>(tag, out var col))
        {
            // Fire-and-forget, because the event handler cannot await.
            _ = vm.SortByAsync(col);
        }
    }
}
