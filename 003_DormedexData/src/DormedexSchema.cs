using System.Reflection;

namespace Dormedex.Data;

/// <summary>
/// Loads the bundled DORMEDEX schema/seed SQL (embedded resources in this
/// project) for new-file creation.
/// </summary>
public static class DormedexSchema
{
    /// <summary>The schema version this definition creates.</summary>
    public const int CurrentVersion = 3;

    /// <summary>DDL for the core tables.</summary>
    public static string SchemaSql => Load("Dormedex.Data.dormedex_schema.sql");

    /// <summary>Initial rows for a newly created file.</summary>
    public static string SeedSql => Load("Dormedex.Data.dormedex_seed.sql");

    private static string Load(string logicalName)
    {
        // Resource names are the default namespace plus the file name, so renaming or moving the
        // .sql files changes the lookup key.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException($"Embedded resource '{logicalName}' not found.");
        using var reader = new StreamReader(stream);
        // Read again on every property access; CreateNewAsync reads each one once.
        return reader.ReadToEnd();
    }
}
