/*
 * Integration tests of AnalysisRepository against one seeded kit database. AnalysisDbFixture
 * builds that database once for the whole class through IAsyncLifetime and disposes it afterwards,
 * so every test shares the same rows and one that altered them would affect the others. Repo
 * returns a new repository over the same Db on every access. Each test checks one query family
 * against the known seed: WIC inputs, CMA segments, surname counts, MRCA groups, segment analysis,
 * group views, the triangulation feed and name lookups.
 */
using Dormedex.Core.Dna;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public sealed class AnalysisDbFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync runs; xUnit calls that before any test in the class receives the
    /// fixture.
    /// </summary>
    public KitDb K { get; private set; } = null!;
    public AnalysisRepository Repo => new(K.Db);
    public async Task InitializeAsync() => K = await KitDb.CreateAsync();
    public async Task DisposeAsync() => await K.DisposeAsync();
}

/// <summary>
/// xUnit passes the shared fixture through the primary constructor because of IClassFixture.
/// </summary>
public sealed class AnalysisRepositoryTests(AnalysisDbFixture f) : IClassFixture<AnalysisDbFixture>
{
    private KitDb K => f.K;

    [Fact]
    public async Task Wic_inputs_come_from_the_profile_matches_icws_trees_and_owner_groups()
    {
        // A single (source, count) entry for the kit's source is expected.
        Assert.Equal([(KitDb.Source, 3L)], await f.Repo.GetWicSourcesAsync(K.ProfileId));

        var matches = await f.Repo.GetWicMatchesAsync(K.ProfileId, 50, 200, 10);
        // Keys are relative ids as strings; Cy is not among the WIC matches.
        Assert.Equal([K.Ann.ToString(), K.Bob.ToString()], matches.Keys.Order().ToArray());
        var ann = matches[K.Ann.ToString()];
        // Ann carries 120 cM as a decimal, 2 segments and only the paternal flag.
        Assert.Equal(("Ann Smith", 120m, 2, true, false), (ann.Name, ann.SharedCM, ann.SharedSegments, ann.Paternal, ann.Maternal));

        // The one stored pair comes back once per direction.
        var icw = await f.Repo.GetWicIcwAsync([K.Ann, K.Bob]);
        // Bob→Ann at 50 cM is one of the two rows; the other is the reverse direction.
        Assert.Equal(2, icw.Count);
        Assert.Contains(icw, i => i.MatchID == K.Bob.ToString() && i.ICWID == K.Ann.ToString() && i.ICWSharedCM == 50m);

        var ancestors = await f.Repo.GetWicAncestorsAsync([K.Ann]);
        // Name holds the whole name; the overlay's "Given Surname" shows it once.
        Assert.Equal(["Ann Smith", "John Smith", "Mary Jones"], ancestors.Select(a => $"{a.Given} {a.Surname}").Order().ToArray());
        // Birth dates come back as text, here the year "1850".
        Assert.Contains(ancestors, a => a.Surname == "Smith" && a.BirthDate == "1850");

        var sides = await f.Repo.GetOwnerGroupSidesAsync(K.ProfileId);
        Assert.Equal("Paternal", sides[KitDb.Group]);
        // Only one owner group has a side.
        Assert.Single(sides);
    }

    [Fact]
    public async Task Cma_segments_keep_the_members_segments_above_the_snp_floor()
    {
        var rows = await f.Repo.GetCmaSegmentsAsync(K.ProfileId, [K.Ann, K.Bob], 2000, null);
        // One row per member comes back, each on chromosome 1, ordered Ann (start 10) then Bob
        // (start 15).
        Assert.Equal([(K.Ann.ToString(), 1, 10d), (K.Bob.ToString(), 1, 15d)],
            rows.Select(r => (r.MatchId, r.Chromosome, r.Start)).ToArray());
        // TotalCm is the match's 120 cM total, while Cm is the segment's own 40.
        Assert.Equal(("Ann Smith", 120d, 40d, 5000L), (rows[0].Name, rows[0].TotalCm, rows[0].Cm, rows[0].Snps));
        // An empty member list returns an empty result rather than throwing.
        Assert.Empty(await f.Repo.GetCmaSegmentsAsync(K.ProfileId, [], 0, null));
    }

    [Fact]
    public async Task Surnames_are_counted_per_relative_and_flag_the_owners_own()
    {
        var counts = await f.Repo.GetSurnameDistributionAsync(K.ProfileId);
        // Surnames come back in their standard upper-case form with a count of distinct relatives;
        // BROWN, like JONES and SMITH, is flagged as the owner's own surname.
        Assert.Equal([("JONES", 2, true), ("SMITH", 2, true), ("BROWN", 1, true), ("OTHER", 1, false)],
            counts.Select(c => (c.StdSurname, c.RelativeCount, c.IsOwnSurname)).ToArray());

        var jones = await f.Repo.GetAncestorsBySurnameAsync(K.ProfileId, "JONES");
        Assert.Equal(["Ann Smith", "Bob Smith"], jones.Select(r => r.RelativeName).ToArray());
        // Both relatives share the same ancestor, Mary Jones, born 1855 in Leeds.
        Assert.All(jones, r => Assert.Equal(("Mary Jones", 1855L, "Leeds"), (r.AncestorName, r.BirthYear, r.BirthPlace)));
    }

    [Fact]
    public async Task Mrca_groups_need_two_matches_and_list_them_strongest_first()
    {
        var group = Assert.Single(await f.Repo.GetMrcaGroupsAsync(K.ProfileId));
        // Only one group reaches two matches; its TotalCm is 120 + 80 = 200.
        Assert.Equal((KitDb.Group, 2, 200d, "#112233"), (group.GroupName, group.MemberCount, group.TotalCm, group.ColorHex));

        var members = await f.Repo.GetMrcaGroupMembersAsync(K.ProfileId, KitDb.Group);
        // Members are listed strongest first: Ann at 120 cM before Bob at 80.
        Assert.Equal([(K.Ann, "Ann Smith", 120d, 2), (K.Bob, "Bob Smith", 80d, 1)],
            members.Select(m => (m.RelativeId, m.Name, m.SharedCm, m.Segments)).ToArray());
        Assert.Equal("Paternal", members[0].Side);
    }

    [Fact]
    public async Task Segment_analysis_drops_excluded_regions_and_colours_by_family_group()
    {
        // The region on chromosome 2 from 40 to 70 covers Ann's segment from 50 to 60, so that
        // segment drops and Ann keeps only her chromosome 1 row.
        var rows = await f.Repo.GetSegmentAnalysisAsync(K.ProfileId, null, [new FalsePositiveRegion(2, 40, 70)], 100);
        Assert.Equal([(K.Ann, 1), (K.Bob, 1), (K.Cy, 3)], rows.Select(r => (r.RelativeId, r.Chr)).ToArray());
        Assert.Equal((KitDb.Group, "#112233"), (rows[0].GroupName, rows[0].ColorHex));
        Assert.Null(rows[1].GroupName);

        // Filtering to chromosome 3 with no excluded regions leaves only Cy's segment.
        Assert.Single(await f.Repo.GetSegmentAnalysisAsync(K.ProfileId, 3, [], 100));
    }

    [Fact]
    public async Task Group_ancestors_timeline_and_segments_follow_the_group()
    {
        var ancestors = await f.Repo.GetGroupAncestorsAsync(K.ProfileId, KitDb.Group);
        // Each member's seq-1 ancestor is the member, with side code "B".
        Assert.Equal([(K.Ann, "Ann Smith", 1L, "B"), (K.Bob, "Bob Smith", 1L, "B")],
            ancestors.Select(a => (a.RelativeId, a.AncestorName, a.Seq, a.Side)).ToArray());
        Assert.Equal(1880L, ancestors[0].BirthYear);

        var timeline = Assert.Single(await f.Repo.GetGroupTimelineAsync(K.ProfileId, KitDb.Group));
        // The summary joins the birth year and place as "b. 1880 Leeds".
        Assert.Equal(("Ann Smith", "b. 1880 Leeds", 1880L), (timeline.AncestorName, timeline.EventSummary, timeline.BirthYear));

        var segments = await f.Repo.GetGroupSegmentsAsync(K.ProfileId, KitDb.Group);
        // Rows run by chromosome, then start: Ann and Bob on chromosome 1, then Ann on chromosome
        // 2.
        Assert.Equal([(K.Ann, 1), (K.Bob, 1), (K.Ann, 2)], segments.Select(s => (s.RelativeId, s.Chr)).ToArray());
        Assert.All(segments, s => Assert.Equal((KitDb.Group, "#112233"), (s.GroupName, s.ColorHex)));
    }

    [Fact]
    public async Task Triangulation_feed_maps_each_segment_to_its_match()
    {
        var segments = await f.Repo.GetMatchSegmentsAsync(100);
        Assert.Equal([(K.Ann, 1, 10d, 30d, 40d), (K.Bob, 1, 15d, 35d, 30d), (K.Ann, 2, 50d, 60d, 20d), (K.Cy, 3, 5d, 8d, 10d)],
            segments.Select(s => (s.RelativeId, s.Chr, s.Start, s.End, s.Cm)).ToArray());
        // The argument caps the number of rows: 2 gives 2 of the 4 segments.
        Assert.Equal(2, (await f.Repo.GetMatchSegmentsAsync(2)).Count);

        var pairs = await f.Repo.GetIcwPairsAsync(100);
        Assert.Equal(4, pairs.Count);
        Assert.Contains((K.Ann, K.Bob), pairs);
        // The pairs include one between the owner and Cy.
        Assert.Contains((K.OwnerId, K.Cy), pairs);
    }

    [Fact]
    public async Task Names_and_icw_matrix_input_read_the_relatives()
    {
        // An unknown id (9999) is simply missing from the result dictionary.
        var names = await f.Repo.GetNamesAsync([K.Ann, K.Cy, 9999]);
        Assert.Equal(2, names.Count);
        Assert.Equal("Cy Other", names[K.Cy]);

        var input = await f.Repo.GetIcwMatrixInputAsync(K.ProfileId, 2);
        Assert.Equal([(K.Ann, "Ann Smith", 120d), (K.Bob, "Bob Smith", 80d)],
            input.Members.Select(m => (m.RelativeId, m.Name, m.SharedCm)).ToArray());
        // The pair list holds only Ann–Bob, the one stored link between the two members.
        Assert.Equal([(K.Ann, K.Bob)], input.Pairs.ToArray());
    }
}
