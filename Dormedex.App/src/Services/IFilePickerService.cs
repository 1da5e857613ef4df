using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dormedex.App.Services;

/// <summary>
/// Every method returns a nullable path, so callers must handle null before opening or writing
/// anything.
/// </summary>
public interface IFilePickerService
{
    Task<string?> PickDatabaseToOpenAsync();
    Task<string?> PickDatabaseToCreateAsync();

    /// Pick an existing file by extension filter (e.g. ".xlsx"), no save-as
    /// prompt.
    Task<string?> PickFileAsync(string title, string typeLabel, IReadOnlyList<string> patterns);

    /// Ask the user where to export. Suggested name + extension drive the dialog.
    Task<string?> PickFileToSaveAsync(string title, string suggestedName, string extension);
}
