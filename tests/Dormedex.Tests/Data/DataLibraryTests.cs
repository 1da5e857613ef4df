/*
 * Integration tests of the data-layer services, each running on a fresh TestDb or KitDb that is
 * disposed at the end: kit import and reimport, common-ancestor discovery, file compatibility
 * status, the people repository, person upsert lookups, manual matches and tree decisions. Most
 * tests repeat a call to show that the second run or insert finds the existing rows instead of
 * adding new ones. The services that take a clock share a single SystemClock.
 */
using Dapper;
using Dormedex.Core;
using Dormedex.Data;
using Dormedex.Data.Ancestry;
using Dormedex.Data.Import;
using Dormedex.Data.Painter;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

/// <summary>The data code that the program itself does not call: one test of each main call.</summary>
public class DataLibraryTests
{
    private static readonly SystemClock Clock = new();

    [Fact]
    public async Task Kit_import_writes_a_kit_and_a_reimport_keeps_the_painted_segment()
    {
        await using var t = await TestDb.CreateAsync();
        var writer = new KitImportWriter(t.Db, Clock);
        // A first resolve for a new owner id creates that person.
        var owner = await writer.ResolveOwnerAsync(KitDb.Source, "OWNER1", "Olive Owner");
        Assert.True(owner.PersonCreated);

        var first = await writer.ImportAsync(KitDb.Kit(owner.OwnerId, owner.ProfileId));
        Assert.Equal((3, 3, 3, 1, 4, 9, 3), (first.PersonsInserted, first.MatchRows, first.OwnerIcwInserted,
            first.IcwInserted, first.SegmentsInserted, first.AhnentafelRows, first.MatchesWithTrees));

        var painter = new SegmentPainterRepository(t.Db);
        var painted = (await painter.GetSegmentsAsync(owner.ProfileId))[0];
        // One segment is marked Maternal before the reimport so that the test can see user data
        // survive it.
        await painter.SetSideAsync(owner.ProfileId, [painted.Key], PainterSide.Maternal);

        var again = await writer.ImportAsync(KitDb.Kit(owner.OwnerId, owner.ProfileId));
        // The reimport inserts no persons, finds all 3 again, writes the 4 segments afresh and
        // carries the one segment's user data across.
        Assert.Equal((0, 3, 3, 1, 4, 1), (again.PersonsInserted, again.PersonsExisting, again.OwnerIcwExisting,
            again.IcwExisting, again.SegmentsInserted, again.SegmentUserDataCarried));
        var segments = await painter.GetSegmentsAsync(owner.ProfileId);
        Assert.Equal(4, segments.Count);
        // The segment is located by relative, chromosome and start rather than by its key.
        Assert.Equal(PainterSide.Maternal, segments.Single(s => (s.RelativeId, s.Chr, s.Start) == (painted.RelativeId, painted.Chr, painted.Start)).Side);
    }

    [Fact]
    public async Task Common_ancestors_shared_across_trees_become_hubs_and_pair_rows_once()
    {
        await using var k = await KitDb.CreateAsync();
        var service = new CommonAncestorService(k.Db, Clock);

        // John Smith and Mary Jones stand in the trees of Ann, Bob and the owner; all three pairs
        // are in common with each other.
        Assert.Equal(new CommonAncestorRunResult(4, 2, 2, 6, 3, 0), await service.DiscoverForProfileAsync(k.ProfileId));
        var rerun = await service.DiscoverForProfileAsync(k.ProfileId);
        // A rerun promotes no new ancestors but still reports both hubs.
        Assert.Equal((0, 2), (rerun.PromotedAncestors, rerun.Hubs));
        // The hub table still holds 2 rows, so the rerun does not duplicate hubs.
        Assert.Equal(2L, await k.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM AncestorHub")));
        // The rerun replaces the pair rows, the owner's pairs included.
        Assert.Equal(6L, await k.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM PersonCommonAncestor")));
    }

    [Fact]
    public async Task File_status_is_ready_for_client_files_and_names_an_older_app()
    {
        await using var t = await TestDb.CreateAsync();
        // A plain test database is not reported as ready for people.
        Assert.False((await DormedexCompatibility.CheckAsync(t.Db)).IsPeopleReady);

        var dir = TestDb.NewFolder();
        await using (var db = await DormedexFileFactory.CreateForClientAsync(Path.Combine(dir, "client.dormedex")))
        {
            var status = await DormedexCompatibility.CheckAsync(db);
            Assert.True(status.CreatedByClient);
            Assert.Null(status.Problem);

            // Lowering the stored schema level to 0 and recording an app version makes the status
            // report a problem.
            await DormedexSchemaEnsure.SetInfoAsync(db, DormedexCompatibility.InfoDormedexSchemaLevel, "0");
            await DormedexSchemaEnsure.SetInfoAsync(db, DormedexCompatibility.InfoDormedexAppVersion, "2025r01");
            // The problem text names the recorded app version in parentheses.
            Assert.Contains("(2025r01)", (await DormedexCompatibility.CheckAsync(db)).Problem);
        }
        // Runs only after the using block has disposed the database.
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task People_lists_creates_edits_and_relates_people()
    {
        await using var k = await KitDb.CreateAsync();
        // The people repository is used on a file that has first been brought up to the extension
        // schema.
        await DormedexSchemaEnsure.EnsureAsync(k.Db, backup: false);
        var people = new PeopleRepository(k.Db, Clock);

        // The search "ann" finds Ann Smith, whose best kit is the owner's at 120 cM.
        var ann = Assert.Single(await people.ListAsync("ann"));
        Assert.Equal(("Ann Smith", 1, "Olive Owner", 120d), (ann.Name, ann.KeyCount, ann.BestKit, ann.BestCm));

        var guid = await people.CreateAsync(new PersonFields("John Smith") { BirthDate = "3 May 1850", Sex = "male", Notes = "from the census" });
        Assert.True(await people.UpdateAsync(guid, new PersonFields("John Smith Sr") { Notes = "census 1851" }));
        var john = (await people.GetAsync(guid))!;
        // The update set only the name and notes, yet the birth date and sex keep their earlier
        // values; "male" is stored as "M".
        Assert.Equal(("John Smith Sr", "3 May 1850", "M", "census 1851"), (john.Name, john.BirthDate, john.Sex, john.Notes));

        // The relation's own id is passed empty.
        var father = new PersonRelation("", ann.Guid, guid, "Father");
        var id = await people.AddRelationAsync(father);
        Assert.StartsWith("r:", id);
        // Adding the identical relation again returns the existing id rather than a new one.
        Assert.Equal(id, await people.AddRelationAsync(father));
        // A "cousin" relation gets an id with the "l:" prefix instead of "r:".
        Assert.StartsWith("l:", await people.AddRelationAsync(father with { Type = "cousin" }));
        // Types come back lower-case, in the order they were added.
        Assert.Equal(["father", "cousin"], (await people.GetRelationsAsync(ann.Guid)).Select(r => r.Type).ToArray());
        // Relating a person to themself throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => people.AddRelationAsync(father with { RelatedGuid = ann.Guid }));
    }

    [Fact]
    public async Task Person_upsert_finds_people_by_key_guid_and_external_id_before_adding()
    {
        await using var k = await KitDb.CreateAsync();
        var upsert = new PersonUpsertRepository(k.Db);

        // The existing match key A1 resolves to Ann without creating anyone, and the seed is
        // ignored.
        Assert.Equal((k.Ann, false), await upsert.GetOrCreateByMatchKeyAsync(KitDb.Source, "A1", new PersonSeed("x")));
        var (id, created) = await upsert.GetOrCreateByExternalIdAsync(PersonUpsertRepository.ProviderWikiTree, "Smith-1", new PersonSeed("John Smith"));
        Assert.True(created);
        // The external-id lookup ignores case: "smith-1" finds the person created as "Smith-1".
        Assert.Equal((id, false), await upsert.GetOrCreateByExternalIdAsync(PersonUpsertRepository.ProviderWikiTree, "smith-1", new PersonSeed("y")));
        var (byGuid, _) = await upsert.GetOrCreateByGuidAsync("0A0A0A0A-0000-0000-0000-000000000001", new PersonSeed("Guid Person"));
        // GUID lookup ignores case in the same way.
        Assert.Equal(byGuid, await upsert.ResolveGuidAsync("0a0a0a0a-0000-0000-0000-000000000001"));
    }

    [Fact]
    public async Task Manual_match_joins_the_kits_profile_and_leaves_with_its_person()
    {
        await using var k = await KitDb.CreateAsync();
        await DormedexSchemaEnsure.EnsureAsync(k.Db, backup: false);
        var manual = new ManualMatchRepository(k.Db, Clock);
        var people = new PeopleRepository(k.Db, Clock);
        var before = await people.CountAsync();

        // An unknown kit id is refused, and AddAsync returns false.
        Assert.False(await manual.AddAsync(new ManualMatchRow(Guid.NewGuid().ToString(), KitDb.Source, "NOPE", "Nobody")));
        var guid = Guid.NewGuid().ToString();
        // The kit id "owner1" is accepted and is later listed under "OWNER1", so kit ids are
        // matched without regard to case.
        Assert.True(await manual.AddAsync(new ManualMatchRow(guid, KitDb.Source, "owner1", "Manny Manual") { SharedCm = 33 }));
        Assert.Equal(ManualMatchRepository.FirstSourceCode, await manual.GetSourceCodeAsync());
        var row = Assert.Single(await manual.ListForKitAsync(KitDb.Source, "OWNER1"));
        Assert.Equal(("Manny Manual", 33d, "NONE"), (row.DisplayName, row.SharedCm, row.TreeSource));
        // Adding a manual match also adds one person.
        Assert.Equal(before + 1, await people.CountAsync());

        await manual.DeleteAsync(guid);
        Assert.Empty(await manual.ListForKitAsync(KitDb.Source, "OWNER1"));
        // Deleting the match removes that person again.
        Assert.Equal(before, await people.CountAsync());
    }

    [Fact]
    public async Task Tree_decisions_keep_one_canonical_per_alias_and_unordered_distinct_pairs()
    {
        await using var t = await TestDb.CreateAsync();
        await DormedexSchemaEnsure.EnsureAsync(t.Db, backup: false);
        var decisions = new TreeDecisionRepository(t.Db, Clock);

        await decisions.SetSameAsync("k2", "k1", "Two", "One");
        await decisions.SetSameAsync("k2", "k3", "Two", "Three");
        // Setting k2 a second time replaces its canonical key, so each alias keeps one canonical.
        Assert.Equal([("k2", "k3")], (await decisions.GetSameAsync()).Select(d => (d.AliasKey, d.CanonicalKey)).ToArray());

        await decisions.SetDistinctAsync("kb", "ka");
        await decisions.SetDistinctAsync("ka", "kb");
        // The pair is stored in sorted order, so the reversed duplicate collapses into one row.
        Assert.Equal([("ka", "kb")], (await decisions.GetDistinctAsync()).ToArray());
    }
}
