using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Dormedex.App.Services;

/// <summary>File dialogs over the main window's <see cref="IStorageProvider"/>.</summary>
public sealed class FilePickerService : IFilePickerService
{
    private static readonly FilePickerFileType DatabaseType = new("DORMEDEX database") { Patterns = ["*.db", "*.sqlite"] };

    private static IStorageProvider Storage =>
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!.StorageProvider;

    public Task<string?> PickDatabaseToOpenAsync() => OpenAsync("Open DORMEDEX database", [DatabaseType]);

    public Task<string?> PickDatabaseToCreateAsync() => SaveAsync("New DORMEDEX database", "Dormedex.db", "db", DatabaseType);

    public Task<string?> PickFileAsync(string title, string typeLabel, IReadOnlyList<string> patterns)
        => OpenAsync(title, [new FilePickerFileType(typeLabel) { Patterns = patterns }]);

    public Task<string?> PickFileToSaveAsync(string title, string suggestedName, string extension)
        => SaveAsync(title, suggestedName, extension.TrimStart('.'),
            new FilePickerFileType(extension.TrimStart('.').ToUpperInvariant() + " file") { Patterns = ["*." + extension.TrimStart('.')] });

    private static async Task<string?> OpenAsync(string title, IReadOnlyList<FilePickerFileType> types)
    {
        var files = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = types,
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private static async Task<string?> SaveAsync(string title, string suggestedName, string extension, FilePickerFileType type)
    {
        var file = await Storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices = [type],
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }
}
