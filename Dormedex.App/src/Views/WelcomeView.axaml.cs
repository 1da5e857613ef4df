/*
 * Code-behind for the welcome screen; it only loads its markup.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
    }
}
