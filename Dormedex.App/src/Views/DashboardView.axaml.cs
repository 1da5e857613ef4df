using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    // Generic navigation hook: any stat tile can carry Tag="<workspace title>" and the
    // Dashboard jumps straight to it on double-click.
    private void OnTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the tile's Tag is a string and DataContext is a DashboardViewModel;
        // GoTo receives the Tag unchanged.
        if (sender is Control { Tag: string target } && DataContext is DashboardViewModel vm)
            vm.GoTo(target);
    }
}
