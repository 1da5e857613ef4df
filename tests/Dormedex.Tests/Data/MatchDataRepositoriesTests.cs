/*
 * Checks the segment, false-positive and maintenance repositories against small databases filled
 * with raw SQL, each test on its own TestDb. Segment reads must drop chromosomes beyond 23.
 * False-positive regions are written in megabases and read back in base pairs, per profile.
 * Recomputing family groups names the owner's tree groups and gives them colours, and maintenance
 * counts rows, deletes rows that point at missing people, and vacuums.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Dna;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public class MatchDataRepositoriesTests
{
    [Fact]
    public async Task Segments_leave_out_chromosomes_outside_1_to_23()
    {
        await using var t = await TestDb.CreateAsync();
        // Relative 1 is on all three rows, and only the chromosome 25 row lies outside 1 to 23, so
        // it must vanish from every read and from the count.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Matches (RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs) VALUES
              (1, 2, 1, 23, 100, 200, 12.5, NULL), (3, 1, 1, 2, 300, 900, 30, 5000), (1, 4, 1, 25, 1, 9, 1, 1);
            """));
        var repo = new SegmentRepository(t.Db);

        // Each result names the other person of the pair, so the row stored as (3, 1) gives (3, 2)
        // and the row (1, 2) gives (2, 23), with chromosome 2 listed before 23.
        Assert.Equal([(3L, 2), (2L, 23)], (await repo.GetForRelativeAsync(1)).Select(s => (s.MatchRelativeId, s.Chr)));
        // GetAllAsync yields the second id of each kept row, again in chromosome order: 1 from (3,
        // 1), then 2 from (1, 2).
        Assert.Equal([1L, 2L], (await repo.GetAllAsync(10)).Select(s => s.MatchRelativeId));
        Assert.Equal(2L, await repo.CountAsync());
    }

    [Fact]
    public async Task False_positive_regions_are_stored_in_Mbp_and_read_in_bp()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new FalsePositiveRepository(t.Db);

        // Profile 1 gets one region in megabases; 28.5 reads back below as 28,500,000 bp, a factor
        // of one million.
        await repo.AddAsync(1, 6, 28.5, 33.4);
        var seeded = await repo.SeedDefaultsAsync(2);

        Assert.Equal(FalsePositiveDefaults.Regions.Count, seeded);
        Assert.Equal([new FalsePositiveRegion(6, 28_500_000, 33_400_000)], await repo.GetRegionsBpAsync(1));
        var rows = await repo.GetRowsAsync(2);
        Assert.Equal(seeded, rows.Count);
        await repo.DeleteAsync(rows[0].Id);
        Assert.Equal(seeded - 1, (await repo.GetRowsAsync(2)).Count);
        // Deleting all of profile 2's rows must leave profile 1's single region in place.
        await repo.DeleteAllForProfileAsync(2);
        Assert.Empty(await repo.GetRowsAsync(2));
        Assert.Single(await repo.GetRowsAsync(1));
    }

    [Fact]
    public async Task Recompute_family_groups_names_the_tree_and_colours_the_owner_groups()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await new ProfileRepository(t.Db).CreateAsync(new ProfileEdit("Me", null, null, false));
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (Id, RelativeName) VALUES (10, 'John Doe');
            UPDATE Profiles SET RelativeId = 10 WHERE Id = @profile;
            INSERT INTO Ahnentafels (RelativeId, Seq, Surname, StdSurname, Name, Sex) VALUES
              (10, 1, 'Doe', 'DOE', 'John Doe', 'M'), (10, 2, 'Doe', 'DOE', 'James Doe', 'M'), (10, 3, 'Roe', 'ROE', 'Mary Roe', 'F');
            """, new { profile }));

        // Ahnentafel numbering puts the father at 2 and the mother at 3, so the root's group joins
        // the standard surnames DOE and ROE as DOE-ROE, and that group also receives a colour.
        var groups = await new MaintenanceRepository(t.Db).RecomputeFamilyGroupsAsync(profile);

        Assert.True(groups > 0);
        var tree = await new AhnentafelRepository(t.Db).GetForOwnerAsync(10);
        Assert.Equal([1L, 2L, 3L], tree.Select(e => e.Seq));
        var rootGroup = tree[0].GroupName;
        Assert.Equal("DOE-ROE", rootGroup);
        Assert.True((await new ReferenceRepository(t.Db).GetGroupColorsAsync()).ContainsKey("DOE-ROE"));
        // The third value equals the owner's three tree rows.
        Assert.Equal([(10L, "John Doe", 3L)], await new AhnentafelRepository(t.Db).GetOwnersAsync(5));
    }

    [Fact]
    public async Task Maintenance_reports_counts_removes_orphans_and_vacuums()
    {
        await using var t = await TestDb.CreateAsync();
        // Match (1, 99), ICW (98, 2) and the note for 97 point at people who do not exist; these
        // are the three rows RemoveOrphansAsync must delete, while the note for 1 stays.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (Id, RelativeName) VALUES (1, 'A'), (2, 'B');
            INSERT INTO Matches (RelativeId1, RelativeId2, Chr) VALUES (1, 2, 1), (1, 99, 1);
            INSERT INTO ICWs (RelativeId1, RelativeId2) VALUES (98, 2);
            INSERT INTO RelativeNotes (RelativeId, ResearchNotes) VALUES (97, 'orphan'), (1, 'kept');
            """));
        var repo = new MaintenanceRepository(t.Db);

        var before = await repo.GetInfoAsync();
        Assert.Equal((3L, 2L, 2L, 1L), (before.SchemaVersion, before.PersonCount, before.MatchCount, before.IcwCount));
        Assert.Equal(3L, await repo.RemoveOrphansAsync());
        Assert.True(await repo.VacuumAsync() >= 0);
        var after = await repo.GetInfoAsync();
        Assert.Equal((1L, 0L), (after.MatchCount, after.IcwCount));
    }
}
