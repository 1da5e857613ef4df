namespace Dormedex.Core;

/// <summary>
/// The per-user folders of the application. They are derived from the current user's
/// application-data directory rather than from a fixed path.
/// </summary>
public static class DormedexPaths
{
    /// <summary>The folder name under the user's application-data directory.</summary>
    public const string AppFolderName = "DORMEDEX";

    /// <summary>
    /// The per-user data directory. It is <see cref="AppFolderName"/> under
    /// Environment.SpecialFolder.ApplicationData.
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);

    /// <summary>The log directory, which is logs/ under the app-data folder.</summary>
    public static string LogDirectory => Path.Combine(AppDataDirectory, "logs");
}
