using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Dormedex.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dormedex.App;

public partial class App : Application
{
    /// <summary>The composed services; set once the framework has initialised.</summary>
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = BuildServices();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = Services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow { DataContext = vm };
            _ = vm.TryAutoOpenAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The composition: one instance of each service and workspace for the program's life.
    /// <paramref name="replace"/> lets a test swap a registration (e.g. the file picker).
    /// </summary>
    public static ServiceProvider BuildServices(Action<IServiceCollection>? replace = null)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Information)
            .AddFile(Path.Combine(DormedexPaths.LogDirectory, "dormedex-{Date}.log")));
        services.AddSingleton<IDormedexClock, SystemClock>();
        services.AddSingleton<DatabaseSession>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<IFilePickerService, FilePickerService>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<ProfilesViewModel>();
        services.AddSingleton<MatchesViewModel>();
        services.AddSingleton<PersonViewModel>();
        services.AddSingleton<ChromosomeBrowserViewModel>();
        services.AddSingleton<AncestorsViewModel>();
        services.AddSingleton<AnalysisViewModel>();
        services.AddSingleton<SearchViewModel>();
        services.AddSingleton<ImportViewModel>();
        services.AddSingleton<ResearchViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<AboutViewModel>();
        // CmaAnalysisViewModel takes a plain ILogger.
        services.AddTransient(sp => new CmaAnalysisViewModel(
            sp.GetRequiredService<DatabaseSession>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<CmaAnalysisViewModel>()));
        services.AddSingleton<MainWindowViewModel>();
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
