/*
 * Checks ReferenceRepository's seeded sources and statuses, the rules that keep built-in or in-use
 * entries from being deleted, and the group colour table.
 */
using Dapper;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public class ReferenceRepositoryTests
{
    [Fact]
    public async Task Seed_holds_the_vendor_sources_and_built_in_statuses()
    {
        await using var t = await TestDb.CreateAsync();
        var data = await new ReferenceRepository(t.Db).LoadAsync();

        // Seeded source codes run 0 to 6, each undeletable and coloured, and the seeded statuses
        // are 0, 1 and 5.
        Assert.Equal([0, 1, 2, 3, 4, 5, 6], data.Sources.Select(s => s.SourceCode));
        Assert.All(data.Sources, s => Assert.True(s.NoDelete && s.Color.HasValue));
        Assert.False(data.Sources.Single(s => s.SourceCode == 5).HasSegmentData);
        Assert.Equal([0, 1, 5], data.Statuses.Select(s => s.StatusCode));
    }

    [Fact]
    public async Task Sources_and_statuses_in_use_or_built_in_are_kept()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new ReferenceRepository(t.Db);
        var used = await repo.AddSourceAsync("Used", "U", "&h00112233", true);
        var free = await repo.AddSourceAsync("Free", "F", "&h00445566", false);
        var status = await repo.AddStatusAsync("Deceased", isHidden: false);
        await repo.UpdateSourceAsync(free, "Free kit", "FK", true);
        await repo.UpdateStatusAsync(status, "Dead", isHidden: true);
        await t.Db.WriteAsync(c => c.ExecuteAsync("INSERT INTO Relatives (RelativeName, DataSource, Status) VALUES ('X', @used, 1)", new { used }));

        // New codes continue after the seed: source 7 follows 6, and status 6 follows 5.
        Assert.Equal((7, 6), (used, status));
        // Source 0 is built in and the added source is set on person X, so both deletes return
        // false; only the unused added source is removed.
        Assert.False(await repo.DeleteSourceAsync(0));
        Assert.False(await repo.DeleteSourceAsync(used));
        Assert.True(await repo.DeleteSourceAsync(free));
        // Status 1 is both seeded and set on person X.
        Assert.False(await repo.DeleteStatusAsync(1));
        Assert.True(await repo.DeleteStatusAsync(status));
        var data = await repo.LoadAsync();
        Assert.DoesNotContain(data.Sources, s => s.SourceCode == free);
        Assert.DoesNotContain(data.Statuses, s => s.StatusCode == status);
    }

    [Fact]
    public async Task Group_colour_is_set_replaced_and_cleared_by_null()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new ReferenceRepository(t.Db);
        await repo.SetGroupColorAsync("Smith-Jones", "#1a2b3c");
        await repo.SetGroupColorAsync("Smith-Jones", "#00ff00");
        await repo.SetGroupColorAsync("Brown-Green", "#aabbcc");
        var colours = await repo.GetGroupColorsAsync();
        // Colours read back in upper case, the second set replaced the first, and the lower-case
        // key finds Smith-Jones, so lookups ignore case.
        Assert.Equal(("#00FF00", "#AABBCC"), (colours["smith-jones"], colours["Brown-Green"]));

        await repo.SetGroupColorAsync("Brown-Green", null);
        // A null colour removes the entry, and the remaining key keeps the case it was set with.
        Assert.Equal(["Smith-Jones"], (await repo.GetGroupColorsAsync()).Keys);
    }
}
