/*
 * Covers the person-side repositories on fresh databases: creating testers, partial person and
 * match-info edits, the paged match list, literal-text search and replace, per-person notes,
 * links, segments and ICWs, merging and deleting. The tests mix repository calls with raw SQL for
 * rows no repository writes here, such as tree ancestors, segments and profile links. Tree
 * ancestors are expected to stay out of tester lists and searches. LIKE wildcards in search text
 * are expected to match only themselves.
 */
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Dormedex.Core.Search;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public class PersonRepositoriesTests
{
    private static readonly IDormedexClock Clock = new SystemClock();

    /// <summary>
    /// Creates a bare profile and returns its id; the name is the only field given.
    /// </summary>
    private static async Task<long> NewProfileAsync(TestDb t, string name = "Owner") =>
        await new ProfileRepository(t.Db).CreateAsync(new ProfileEdit(name, null, null, false));

    [Fact]
    public async Task Created_person_is_a_tester_linked_to_the_profile()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        var id = await new PersonAdminRepository(t.Db, Clock).CreatePersonAsync(profile, "Jane Doe");
        // An ancestor added straight into Relatives must not count as a tester in the search and
        // count below.
        await t.Db.WriteAsync(c => c.ExecuteAsync("INSERT INTO Relatives (RelativeName, IsTreeAncestor) VALUES ('Old Ancestor', 1)"));
        var people = new PersonRepository(t.Db);

        var jane = await people.GetByIdAsync(id);
        Assert.Equal("Jane Doe", jane!.Name);
        Assert.False(jane.IsTreeAncestor);
        Assert.True(Guid.TryParse(jane.PersonGuid, out _));
        Assert.Equal(["Jane Doe"], (await people.SearchTestersAsync(null, 0, 10)).Select(p => p.Name));
        Assert.Equal(0L, await people.CountTestersAsync("Ancestor"));
        var row = await new MatchListRepository(t.Db).GetRowAsync(profile, id);
        // With no side set yet, the match list shows "?".
        Assert.Equal("?", row!.Side);
    }

    [Fact]
    public async Task Person_and_match_edits_write_only_the_given_fields()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        var id = await new PersonAdminRepository(t.Db, Clock).CreatePersonAsync(profile, "Jane");
        var write = new PersonWriteRepository(t.Db, Clock);

        await write.UpdatePersonAsync(id, new PersonEdit(ContactEmail: "j@x.org", SurnameList: "Doe"));
        // Only Status is given here, so the email and surnames from the first edit must survive.
        await write.UpdatePersonAsync(id, new PersonEdit(Status: 5));
        await write.UpdateMatchInfoAsync(profile, id, new MatchInfoEdit(Side: "Pat", FamilyGroup: "Doe-Roe", MrcaNote: "via Doe"));
        // Likewise only Relationship changes, and the side and family group from the previous edit
        // stay.
        await write.UpdateMatchInfoAsync(profile, id, new MatchInfoEdit(Relationship: "2C"));

        var jane = (await new PersonRepository(t.Db).GetByIdAsync(id))!;
        Assert.Equal(("j@x.org", "Doe", 5L), (jane.ContactEmail, jane.SurnameList, jane.Status));
        Assert.False(string.IsNullOrEmpty(jane.StatusDate));
        var row = (await new MatchListRepository(t.Db).GetRowAsync(profile, id))!;
        Assert.Equal(("Pat", "Doe-Roe", "2C"), (row.Side, row.FamilyGroup, row.Relationship));
        var mrca = await new PersonDetailRepository(t.Db).GetMrcaAsync(profile, id);
        Assert.Equal("via Doe", mrca!.MrcaNote);
    }

    [Fact]
    public async Task Match_list_pages_sorts_and_filters()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        // DNAShared is stored as the text values '9' and '120.5' and as the number 45. The row for
        // profile + 1 belongs to another profile and must not appear.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (Id, RelativeName) VALUES (1, 'Ann 100%'), (2, 'Bob'), (3, 'Cy'), (4, 'Elsewhere');
            INSERT INTO ProfileToRelative (ProfileId, RelativeId, DNAShared, Segments) VALUES (@profile, 1, '9', 2), (@profile, 2, '120.5', 7), (@profile, 3, 45, 3), (@profile + 1, 4, 900, 9);
            """, new { profile }));
        var repo = new MatchListRepository(t.Db);

        // Descending by DnaShared gives 120.5, 45, 9, an order only a numeric sort yields, since
        // as text '9' would lead; limit 2 keeps Bob and Cy.
        var page = await repo.GetPageAsync(profile, null, MatchSortColumn.DnaShared, descending: true, offset: 0, limit: 2);
        Assert.Equal(["Bob", "Cy"], page.Select(r => r.Name));
        // Segment counts ascend 2, 3, 7 for Ann, Cy and Bob, and offset 1 skips Ann.
        var bySegments = await repo.GetPageAsync(profile, null, MatchSortColumn.SegmentCount, false, 1, 5);
        Assert.Equal(["Cy", "Bob"], bySegments.Select(r => r.Name));
        Assert.Equal(3L, await repo.CountAsync(profile, null));
        // '%' and '_' in the filter match literally: only 'Ann 100%' contains 100%, and no name
        // contains an underscore.
        Assert.Equal(1L, await repo.CountAsync(profile, "100%"));
        Assert.Equal(0L, await repo.CountAsync(profile, "_"));
    }

    [Fact]
    public async Task Search_finds_literal_text_and_replace_all_rewrites_it()
    {
        await using var t = await TestDb.CreateAsync();
        // Tree Smith is a tree ancestor and must stay out of every search and the replace, while
        // Bob's NULL IsTreeAncestor counts as not an ancestor.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (RelativeName, ContactEmail, SurnameList, IsTreeAncestor) VALUES
              ('Ann Smith', 'ann@old.org', 'Smith', 0), ('Bob Brown', 'bob@old.org', 'Brown_Smith', NULL),
              ('Tree Smith', 'tree@old.org', 'Smith', 1), ('Cy 50%', NULL, NULL, 0);
            """));
        var repo = new PersonSearchRepository(t.Db);

        // Lower-case smith finds both Smith and Brown_Smith, so the surname match ignores case.
        Assert.Equal(["Ann Smith", "Bob Brown"], (await repo.SearchAsync(PersonSearchField.Surnames, "smith", 10)).Select(h => h.Name));
        Assert.Equal(["Bob Brown"], (await repo.SearchAsync(PersonSearchField.Surnames, "_", 10)).Select(h => h.Name));
        Assert.Equal(["Cy 50%"], (await repo.QuickSearchAsync("50%", 10)).Select(h => h.Name));
        var both = new[] { new SearchCriterion(PersonSearchField.Surnames, "Smith"), new SearchCriterion(PersonSearchField.Email, "bob") };
        // With matchAll the criteria combine as AND, giving only Bob; without it they combine as
        // OR, giving Ann and Bob.
        Assert.Equal(["Bob Brown"], (await repo.AdvancedSearchAsync(both, matchAll: true, 10)).Select(h => h.Name));
        Assert.Equal(2, (await repo.AdvancedSearchAsync(both, matchAll: false, 10)).Count);
        // A criterion made only of blank text yields no hits rather than matching everyone.
        Assert.Empty(await repo.AdvancedSearchAsync([new SearchCriterion(PersonSearchField.Name, " ")], true, 10));

        Assert.Equal(2L, await repo.CountFieldMatchesAsync(PersonSearchField.Email, "@old.org"));
        // Only the two non-ancestor emails are rewritten, and the query below confirms the
        // ancestor's address is unchanged.
        Assert.Equal(2L, await repo.ReplaceAllAsync(PersonSearchField.Email, "@old.org", "@new.org"));
        Assert.Equal("tree@old.org", await t.Db.ReadAsync(c => c.ExecuteScalarAsync<string>(
            "SELECT ContactEmail FROM Relatives WHERE IsTreeAncestor = 1")));
        Assert.Equal(2L, await repo.CountFieldMatchesAsync(PersonSearchField.Email, "@new.org"));
    }

    [Fact]
    public async Task Notes_links_segments_and_icws_read_back_per_person()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        // Person 2 is on segments on chromosomes 7 and 1 and in two ICWs, once on each side of the
        // pair. The tree rows carry two Doe-Roe groups and one Unknown-Roe.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            INSERT INTO Relatives (Id, RelativeName) VALUES (1, 'Me'), (2, 'Ann'), (3, 'Bob');
            INSERT INTO Matches (RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs) VALUES
              (1, 2, 2, 7, 10.5, 30.25, 22.4, 3000), (2, 3, 2, 1, 5, 9, 7.5, 900), (1, 3, 2, 24, 1, 2, 8, 100);
            INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs, NumSegments) VALUES (2, 1, 2, 40, 3), (3, 2, 2, 80, 5);
            INSERT INTO Ahnentafels (RelativeId, Seq, Name, GroupName) VALUES (2, 4, 'Doe', 'Doe-Roe'), (2, 5, 'Roe', 'Unknown-Roe'), (2, 6, 'Poe', 'Doe-Roe');
            """));
        var notes = new NoteLinkWriteRepository(t.Db, Clock);
        var detail = new PersonDetailRepository(t.Db);

        var n1 = await notes.AddNoteAsync(2, "first");
        var n2 = await notes.AddNoteAsync(2, "second");
        await notes.UpdateNoteAsync(n1, "first, edited");
        await notes.DeleteNoteAsync(n2);
        var link = await notes.AddLinkAsync(profile, 2, "https://example.org/ann", "Profile");
        await notes.AddLinkAsync(profile, 2, "https://example.org/tree", "Tree");
        await notes.DeleteLinkAsync(link);

        Assert.Equal(["first, edited"], (await detail.GetNotesAsync(2)).Select(n => n.Text));
        Assert.Equal([("https://example.org/tree", "Tree")], (await detail.GetLinksAsync(2)).Select(l => (l.Url, l.Kind)));
        // Segments come back in chromosome order, each naming the other person of the pair.
        Assert.Equal([(3L, 1), (1L, 7)], (await detail.GetSegmentsAsync(2)).Select(s => (s.MatchRelativeId, s.Chr)));
        // ICWs name the other person from either column, largest shared cM first: Bob at 80 before
        // Me at 40.
        Assert.Equal([("Bob", 80.0), ("Me", 40.0)], (await detail.GetIcwAsync(2, 10)).Select(i => (i.OtherName, i.SharedCm!.Value)));
        // The two Doe-Roe rows give one entry, and Unknown-Roe is not listed.
        Assert.Equal(["Doe-Roe"], (await detail.GetMrcaAsync(profile, 2))!.TreeGroups);
    }

    [Fact]
    public async Task Merge_moves_references_to_the_survivor_and_records_provenance()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        var admin = new PersonAdminRepository(t.Db, Clock);
        var survivor = await admin.CreatePersonAsync(profile, "Jane Doe");
        var merged = await admin.CreatePersonAsync(profile, "J. Doe");
        var notes = new NoteLinkWriteRepository(t.Db, Clock);
        await notes.AddNoteAsync(merged, "from the duplicate");
        // A match key and a second profile are pointed at the duplicate, so the merge has
        // references to move.
        await t.Db.WriteAsync(c => c.ExecuteAsync(
            "INSERT INTO MatchKeys (MatchSource, MatchKey, RelativeId) VALUES (2, 'B1', @merged)", new { merged }));
        var kitOfMerged = await NewProfileAsync(t, "Kit of J.");
        await t.Db.WriteAsync(c => c.ExecuteAsync("UPDATE Profiles SET RelativeId = @merged WHERE Id = @kitOfMerged", new { merged, kitOfMerged }));

        // The merge returns the surviving id.
        Assert.Equal(survivor, await admin.MergePersonsAsync(survivor, merged));
        // A profile whose kit person was merged now has the survivor as its kit person.
        Assert.Equal(survivor, (await new ProfileRepository(t.Db).GetByIdAsync(kitOfMerged))!.RelativeId);

        Assert.Null(await new PersonRepository(t.Db).GetByIdAsync(merged));
        Assert.Equal(["from the duplicate"], (await new PersonDetailRepository(t.Db).GetNotesAsync(survivor)).Select(n => n.Text));
        // Both people were created on this profile, and after the merge the profile keeps one
        // match-list row.
        Assert.Equal(1L, await new MatchListRepository(t.Db).CountAsync(profile, null));
        // No link of the merged person is left behind (the summary counts every link row).
        Assert.Equal(1L, (await new ProfileRepository(t.Db).GetSummaryAsync()).MatchListRowCount);
        var (method, snapshot) = await t.Db.ReadAsync(c => c.QuerySingleAsync<(string, string)>(
            "SELECT Method, MergedSnapshot FROM MergeProvenance WHERE SurvivorPersonId = @survivor", new { survivor }));
        Assert.Equal("manual", method);
        Assert.Contains("J. Doe", snapshot);
        // The match key first filed under the duplicate now points at the survivor.
        Assert.Equal(survivor, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT RelativeId FROM MatchKeys")));
        // Merging a person with itself is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => admin.MergePersonsAsync(survivor, survivor));
    }

    [Fact]
    public async Task Delete_removes_a_person_but_never_a_profile_owner()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await NewProfileAsync(t);
        var admin = new PersonAdminRepository(t.Db, Clock);
        var owner = await admin.CreatePersonAsync(profile, "Owner");
        var other = await admin.CreatePersonAsync(profile, "Other");
        // The first person becomes the profile's kit person and shares one segment with the
        // second.
        await t.Db.WriteAsync(c => c.ExecuteAsync("""
            UPDATE Profiles SET RelativeId = @owner WHERE Id = @profile;
            INSERT INTO Matches (RelativeId1, RelativeId2, Chr) VALUES (@owner, @other, 1);
            """, new { owner, other, profile }));

        // A profile's kit person is not deleted, and the call reports false rather than throwing.
        Assert.False(await admin.DeletePersonAsync(owner));
        Assert.True(await admin.DeletePersonAsync(other));

        Assert.Null(await new PersonRepository(t.Db).GetByIdAsync(other));
        // Deleting the other person also removes the segment they shared with the owner.
        Assert.Empty(await new PersonDetailRepository(t.Db).GetSegmentsAsync(owner));
        Assert.Equal(1L, await new MatchListRepository(t.Db).CountAsync(profile, null));
    }
}
