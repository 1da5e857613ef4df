using Avalonia;
using Avalonia.Dialogs;

namespace Dormedex.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>Also used by the designer and the headless tests.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
        // Linux desktops without a file-chooser portal (e.g. Xvfb) get Avalonia's own dialogs.
        return OperatingSystem.IsLinux() ? builder.UseManagedSystemDialogs() : builder;
    }
}
