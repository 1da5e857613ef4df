using Dormedex.Data;

namespace Dormedex.Tests;

/// <summary>
/// A new DORMEDEX database (<see cref="DormedexDatabase.CreateNewAsync"/>) in its own temp folder.
/// Disposing closes it and deletes the folder, backups included.
/// </summary>
public sealed class TestDb : IAsyncDisposable
{
    private readonly string _dir;

    private TestDb(string dir, DormedexDatabase db)
    {
        _dir = dir;
        Db = db;
    }

    public DormedexDatabase Db { get; }

    /// <summary>A fresh folder for files a test makes itself.</summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("dormedex-test-").FullName;

    public static async Task<TestDb> CreateAsync()
    {
        var dir = NewFolder();
        return new TestDb(dir, await DormedexDatabase.CreateNewAsync(Path.Combine(dir, "test.dormedex")));
    }

    public async ValueTask DisposeAsync()
    {
        await Db.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }
}
