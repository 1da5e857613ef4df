using Avalonia;
using Avalonia.Headless;
using Dormedex.App.Services;
using Dormedex.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Dormedex.Tests.App.HeadlessApp))]

namespace Dormedex.Tests.App;

/// <summary>The real App (themes, resources, view locator) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::Dormedex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Answers every file dialog with <see cref="Next"/>.</summary>
internal sealed class StubFilePicker : IFilePickerService
{
    public string? Next { get; set; }
    public Task<string?> PickDatabaseToOpenAsync() => Task.FromResult(Next);
    public Task<string?> PickDatabaseToCreateAsync() => Task.FromResult(Next);
    public Task<string?> PickFileAsync(string title, string typeLabel, IReadOnlyList<string> patterns) => Task.FromResult(Next);
    public Task<string?> PickFileToSaveAsync(string title, string suggestedName, string extension) => Task.FromResult(Next);
}

/// <summary>The App's composition with a stub file picker, over database files in a temp folder.</summary>
internal sealed class ShellHarness : IAsyncDisposable
{
    public string Dir { get; } = TestDb.NewFolder();
    public StubFilePicker Picker { get; } = new();
    public ServiceProvider Services { get; }

    public ShellHarness() =>
        Services = global::Dormedex.App.App.BuildServices(s => s.AddSingleton<IFilePickerService>(Picker));

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
    public MainWindowViewModel Main => Get<MainWindowViewModel>();
    public DatabaseSession Session => Get<DatabaseSession>();

    /// <summary>Creates and opens a new database through the New command.</summary>
    public async Task NewDatabaseAsync(string name = "test.db")
    {
        Picker.Next = Path.Combine(Dir, name);
        await Main.NewDatabaseCommand.ExecuteAsync(null);
    }

    /// <summary>Waits for work the view models start without awaiting (async void handlers).</summary>
    public static async Task EventuallyAsync(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        if (Session.Database != null) await Session.Database.DisposeAsync();
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
