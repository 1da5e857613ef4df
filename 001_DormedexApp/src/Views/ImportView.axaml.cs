using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dormedex.App.Views;

public class ImportView : UserControl
{
    public ImportView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML markup, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
