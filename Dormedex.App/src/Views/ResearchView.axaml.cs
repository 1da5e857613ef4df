/*
 * Avalonia user control that only loads its markup layout.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class ResearchView : UserControl
{
    public ResearchView()
    {
        // Builds the child controls declared in XAML.
        InitializeComponent();
    }
}
