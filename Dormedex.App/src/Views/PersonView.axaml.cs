/*
 * Backs a user control whose grid double-tap opens the selected row through its view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class PersonView : UserControl
{
    public PersonView()
    {
        InitializeComponent();
    }

    private void OnIcwDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps from a non-grid sender or with no matching selection do nothing.
        if (sender is DataGrid grid && grid.SelectedItem is IcwRowViewModel r)
            r.Open();
    }
}
