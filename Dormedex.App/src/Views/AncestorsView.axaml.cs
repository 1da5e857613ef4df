/*
 * Code-behind for the ancestors view; it only loads its markup.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class AncestorsView : UserControl
{
    public AncestorsView()
    {
        InitializeComponent();
    }
}
