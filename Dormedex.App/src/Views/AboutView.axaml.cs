/*
 * Avalonia user control code-behind with no logic beyond loading markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}
