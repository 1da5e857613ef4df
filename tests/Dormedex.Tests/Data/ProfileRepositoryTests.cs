/*
 * Tests ProfileRepository on fresh databases: creating, editing and reordering profiles, kit keys
 * that need a person behind the profile, and deleting a profile. Deleting writes a backup file and
 * clears that profile's rows, while other profiles keep theirs.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public class ProfileRepositoryTests
{
    [Fact]
    public async Task Create_update_reorder_and_read_back()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new ProfileRepository(t.Db);

        var a = await repo.CreateAsync(new ProfileEdit("Ann", "AA", null, false));
        var b = await repo.CreateAsync(new ProfileEdit("Bob", "BB", "kit", true));
        await repo.UpdateAsync(a, new ProfileEdit("Anna", "AN", "note", true));
        // Order follows list position from 1, so b gets 1 and a gets 2, and GetAllAsync lists
        // profiles by that order.
        await repo.ReorderAsync([b, a]);

        var all = await repo.GetAllAsync();
        Assert.Equal(["Bob", "Anna"], all.Select(p => p.Name));
        var anna = await repo.GetByIdAsync(a);
        // The four ProfileEdit values map to name, initials, comments and ImportExistingOnly.
        Assert.Equal(("AN", "note", 2L, true), (anna!.Initials, anna.Comments, anna.ProfileOrder, anna.ImportExistingOnly));
        Assert.Null(await repo.GetByIdAsync(999));
    }

    [Fact]
    public async Task Kit_keys_hang_off_the_profile_person()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new ProfileRepository(t.Db);
        var id = await repo.CreateAsync(new ProfileEdit("Ann", null, null, false));

        // Without a person behind the profile there is nowhere to file a key.
        Assert.False(await repo.AddKitKeyAsync(id, 2, "K1", null));

        await t.Db.WriteAsync(c => c.ExecuteAsync(
            "INSERT INTO Relatives (RelativeName) VALUES ('Ann'); UPDATE Profiles SET RelativeId = last_insert_rowid() WHERE Id = @id", new { id }));
        Assert.True(await repo.AddKitKeyAsync(id, 2, "K1", "Ann FT"));
        Assert.True(await repo.AddKitKeyAsync(id, 3, "G2", null));
        var keys = await repo.GetKitKeysAsync(id);
        // Keys come back in insertion order, so keys[1] is G2; after this call only G2 is primary.
        await repo.SetPrimaryKitKeyAsync(id, keys[1].Id);
        await repo.UpdateKitKeyAsync(keys[0].Id, 2, "K1b", "renamed");

        keys = await repo.GetKitKeysAsync(id);
        Assert.Equal([(2, "K1b", false), (3, "G2", true)], keys.Select(k => (k.Source, k.Key, k.IsPrimary)));
        await repo.DeleteKitKeyAsync(keys[0].Id);
        Assert.Single(await repo.GetKitKeysAsync(id));
    }

    [Fact]
    public async Task Delete_backs_up_and_removes_the_profile_rows()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new ProfileRepository(t.Db);
        var keep = await repo.CreateAsync(new ProfileEdit("Keep", null, null, false));
        var gone = await repo.CreateAsync(new ProfileEdit("Gone", null, null, false));
        // Both profiles get import history, and the profile to be deleted also gets a match-list
        // row and an AncestorHub row.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO ImportList (ProfileId, TemplateName, ImportDate, Added, ElapsedTime) VALUES (@gone, 'FTDNA', '01/02/2026', 5, 1), (@keep, 'GED', '01/03/2026', 2, 0);
            INSERT INTO ProfileToRelative (ProfileId, RelativeId) VALUES (@gone, 1);
            INSERT INTO AncestorHub (ProfileId) VALUES (@gone);
            """, new { keep, gone }));
        Assert.Equal([("FTDNA", 5)], (await repo.GetImportHistoryAsync(gone)).Select(h => (h.TemplateName, h.Added)));

        await repo.DeleteAsync(gone);

        // The delete leaves exactly one .bak file beside the database file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(t.Db.FilePath)!, "*.bak"));
        Assert.Equal(["Keep"], (await repo.GetAllAsync()).Select(p => p.Name));
        Assert.Empty(await repo.GetImportHistoryAsync(gone));
        var history = await repo.GetImportHistoryAsync(keep);
        await repo.DeleteImportHistoryAsync(history[0].Id);
        Assert.Empty(await repo.GetImportHistoryAsync(keep));
        var summary = await repo.GetSummaryAsync();
        // The deleted profile's match-list row went with it, leaving zero rows.
        Assert.Equal((1L, 0L), (summary.ProfileCount, summary.MatchListRowCount));
    }
}
