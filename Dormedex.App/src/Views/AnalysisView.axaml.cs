#nullable disable

using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dormedex.App.Controls;
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;

namespace Dormedex.App.Views;

public partial class AnalysisView : UserControl
{
    private AnalysisViewModel _boundVm;

    public AnalysisView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Heatmap.CellHovered += OnHeatmapCellHovered;
    }

    private void OnGroupDoubleTapped(object sender, TappedEventArgs e)
    {
        if (sender is DataGrid grid &&
            grid.SelectedItem is TriangulatedGroupViewModel group)
        {
            group.OpenFirstMember();
        }
    }

    // Group Compare: updates only while rows are selected, so clearing the selection does not
    // wipe the comparison already shown.
    private void OnCompareGroupsSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid || _boundVm is null)
        {
            return;
        }

        var selected = grid.SelectedItems.OfType<MrcaGroupRow>().ToList();
        if (selected.Count > 0)
        {
            // The call is not awaited, so a fast change of selection can start a new comparison
            // before the last one ends.
            _boundVm.Compare.ShowGroupsAsync(selected);
        }
    }

    private void OnDataContextChanged(object sender, EventArgs e)
    {
        // Unhook the previous view model first so a replaced DataContext no longer drives this
        // heatmap and is not kept alive by its events.
        if (_boundVm is not null)
        {
            _boundVm.AncestorPairsReady -= OnAncestorPairsReady;
            _boundVm.AncestorsCompleted -= OnAncestorsCompleted;
        }

        _boundVm = DataContext as AnalysisViewModel;

        if (_boundVm is not null)
        {
            _boundVm.AncestorPairsReady += OnAncestorPairsReady;
            _boundVm.AncestorsCompleted += OnAncestorsCompleted;
            // A view made on return to the workspace missed the run's events; posted so the
            // heatmap has taken its data (which clears the outlines) first.
            Dispatcher.UIThread.Post(ShowKeptAncestorPairs);
        }
    }

    private void OnHeatmapCellHovered(object sender, HeatmapCellEventArgs e)
    {
        _boundVm?.ShowCellInfo(e);
    }

    private void OnAncestorPairsReady(
        List<(string M1, string M2)> pairs)
    {
        // Pair batches can arrive while results are still coming in, possibly off the UI thread,
        // so the heatmap is touched only through a UI-thread post; each batch is merged in.
        Dispatcher.UIThread.Post(() => Heatmap.MergeAncestorPairs(pairs));
    }

    private void OnAncestorsCompleted()
    {
        // Posted after any pair batches already queued, so the rebuild runs once those merges are
        // applied; the kept pairs add any batch sent before this view was made.
        Dispatcher.UIThread.Post(ShowKeptAncestorPairs);
    }

    private void ShowKeptAncestorPairs()
    {
        if (_boundVm is not null)
        {
            Heatmap.MergeAncestorPairs(_boundVm.WicAncestorPairs);
        }

        Heatmap.RebuildAncestorCells();
    }
}
