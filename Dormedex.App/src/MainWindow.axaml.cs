using Avalonia.Controls;

namespace Dormedex.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
