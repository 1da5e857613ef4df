using Avalonia.Controls;
using Avalonia.Input;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class ChromosomeBrowserView : UserControl
{
    public ChromosomeBrowserView()
    {
        InitializeComponent();
    }

    // Tapping a painted bar selects its segment for the painter commands.
    private void OnBarTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: PainterBar bar } && DataContext is ChromosomeBrowserViewModel vm)
            vm.SelectedSegment = bar.Segment;
    }
}
