/*
 * Code-behind for an Avalonia user control.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Builds the controls declared in the matching XAML file.
            InitializeComponent();
        }
    }
}
