/*
 * Avalonia user control whose constructor just loads its markup layout.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class SearchView : UserControl
{
    public SearchView()
    {
        // Builds the child controls declared in the paired XAML file.
        InitializeComponent();
    }
}
