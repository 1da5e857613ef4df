/*
 * Settings user control whose constructor loads its XAML-defined layout at creation.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class SettingsView : UserControl
{
   public SettingsView()
   {
      this.InitializeComponent();
   }
}
