/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace Dormedex.App.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        // Named controls from the markup exist only after this call.
        this.InitializeComponent();
    }
}
