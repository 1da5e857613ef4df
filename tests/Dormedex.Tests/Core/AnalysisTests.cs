/*
 * Unit tests for the analysis code: triangulation grouping of match segments, ordering of matches
 * by in-common links, the WIC clustering pipeline with its ancestor overlay, and CMA segment
 * clustering. Each test builds small in-memory inputs (segments, in-common pairs, match
 * dictionaries) and checks the grouped or ordered output directly, with no database involved. The
 * static using lets the triangulation helpers such as FindGroups be called unqualified.
 */
using Dormedex.Core.Analysis;
using Dormedex.Core.Analysis.Cma;
using Dormedex.Core.Analysis.Wic;
using static Dormedex.Core.Analysis.Triangulation;

namespace Dormedex.Tests.Core;

public class AnalysisTests
{
    [Fact]
    public void Triangulation_groups_overlapping_mutually_in_common_segments()
    {
        // Segments 1 to 4 lie on chromosome 7 and segment 5 on chromosome 9, with the same bounds
        // as segment 1. The asserts below read the second, third and fourth values back as Chr,
        // Start and End.
        var segments = new[]
        {
            new MatchSegment(1, 7, 10_000_000, 50_000_000, 30),
            new MatchSegment(2, 7, 12_000_000, 48_000_000, 28),
            new MatchSegment(3, 7, 15_000_000, 45_000_000, 25),
            new MatchSegment(4, 7, 11_000_000, 49_000_000, 29), // overlaps but in common with nobody
            new MatchSegment(5, 9, 10_000_000, 50_000_000, 30),
        };
        // Pair (3, 2) is listed with the larger id first, yet 2 and 3 still group, so the pairs
        // are used in either order. Segment 4 has no pair at all, and the (5, 1) pair joins
        // segments on different chromosomes.
        var icw = new HashSet<(long, long)> { (1, 2), (3, 2), (1, 3), (5, 1) };

        var groups = FindGroups(segments, icw);

        // Exactly one group is expected: 4 has no in-common pair and 5 sits on chromosome 9.
        var group = Assert.Single(groups);
        Assert.Equal(7, group.Chr);
        Assert.Equal(new long[] { 1, 2, 3 }, group.MemberIds);
        // The group spans the intersection of its members: the latest start (15,000,000) and the
        // earliest end (45,000,000), both taken from segment 3.
        Assert.Equal(15_000_000, group.Start);
        Assert.Equal(45_000_000, group.End);
    }

    [Fact]
    public void Triangulation_needs_overlap_beyond_the_slack_and_a_full_group()
    {
        // 1–2–3 are pairwise in common, but 3 overlaps the others by only 2 Mbp (< 5 Mbp slack).
        var segments = new[]
        {
            new MatchSegment(1, 1, 10_000_000, 30_000_000, 20),
            new MatchSegment(2, 1, 10_000_000, 30_000_000, 20),
            new MatchSegment(3, 1, 28_000_000, 60_000_000, 20),
        };
        var icw = new HashSet<(long, long)> { (1, 2), (2, 3), (1, 3) };

        // Only 1 and 2 overlap enough, which leaves a two-member group; the default minimum size
        // rejects it and minGroupSize 2 accepts it.
        Assert.Empty(FindGroups(segments, icw));
        Assert.Single(FindGroups(segments, icw, minGroupSize: 2));
    }

    [Fact]
    public void Icw_order_puts_linked_members_together_biggest_cluster_first()
    {
        // The links form clusters {20, 40, 50} and {10, 30}, and the pairs are given with the
        // larger id first.
        var order = IcwClustering.Order(new long[] { 10, 20, 30, 40, 50 },
            new HashSet<(long A, long B)> { (40, 20), (50, 20), (30, 10) });

        // The three-member cluster comes first, led by 20, the member linked to both others; the
        // two-member cluster follows.
        Assert.Equal(new long[] { 20, 40, 50, 10, 30 }, order);
    }

    [Fact]
    public async Task Wic_pipeline_finds_two_clusters_and_their_shared_ancestors()
    {
        var matches = new Dictionary<string, CL_Match>();
        var icw = new List<CL_ICW>();
        // Two groups of four with every member linked to every other member of its own group and
        // to nobody in the other group.
        string[] groupA = { "a1", "a2", "a3", "a4" }, groupB = { "b1", "b2", "b3", "b4" };
        foreach (var group in new[] { groupA, groupB })
        {
            foreach (var id in group)
            {
                matches[id] = new CL_Match { MatchID = id, Name = id.ToUpperInvariant(), SharedCM = 60 };
                // Each ordered pair is added, so every link appears in both directions: 12 rows
                // per group.
                foreach (var other in group.Where(o => o != id))
                    icw.Add(new CL_ICW { MatchID = id, ICWID = other, ICWSharedCM = 40 });
            }
        }

        // MinCm 20 sits below both the 60 cM shared and the 40 cM in-common values, so no match or
        // link is filtered out.
        var result = await WicPipeline.RunAsync(matches, icw, new WicOptions { MinCm = 20 });

        Assert.Equal(2, result.PrimaryClusters.Count);
        // Leaf order inside a cluster is not under test, so each cluster's ids are sorted and the
        // clusters are sorted by their first id before the comparison.
        var clusters = result.PrimaryClusters
            .Select(c => c.GetOrderedLeafNodes().Select(l => result.MatchesByIndex[l.Index].Match.TestGuid).OrderBy(x => x).ToArray())
            .OrderBy(c => c[0])
            .ToList();
        Assert.Equal(groupA, clusters[0]);
        Assert.Equal(groupB, clusters[1]);
        Assert.Equal(8, result.MatchCount);

        var pairs = new List<(string, string)>();
        // a1 and b3 sit in different clusters and spell the same person differently ("O'Neil"
        // against "ONEIL", "J. Paul" against "J Paul"); a2 has an "Unknown" surname.
        var ancestors = new List<CL_Ancestor>
        {
            new() { MatchID = "a1", Surname = "O'Neil", Given = "J. Paul" },
            new() { MatchID = "b3", Surname = "ONEIL", Given = "J Paul" },
            new() { MatchID = "a2", Surname = "Unknown", Given = "X" },
        };
        await WicPipeline.BuildAncestorOverlayAsync(result, ancestors, onNewOverlayPairs: p => pairs.AddRange(p));

        // The two spellings are expected to pair once, through the callback; a2 pairs with nobody.
        Assert.Equal(("a1", "b3"), Assert.Single(pairs));
        Assert.Equal(2, result.CompactAncestors.Count);
        // The overlay keeps each side's original spelling as "Given Surname", in pair order.
        Assert.Equal(new[] { "J. Paul O'Neil", "J Paul ONEIL" }, result.AncestorOverlay[("a1", "b3")]);
    }

    [Fact]
    public void Wic_clustering_keeps_a_singleton_merged_into_one_that_later_joins_a_cluster()
    {
        var ids = new[] { "a", "b", "c", "d" };
        var matches = ids.ToDictionary(id => id, id => new CL_Match { MatchID = id, SharedCM = 60 });
        // ICWSharedCM is left unset here, and the c–d link is listed in both directions.
        var icw = new[] { ("a", "b"), ("b", "d"), ("c", "a"), ("c", "d"), ("d", "c") }
            .Select(p => new CL_ICW { MatchID = p.Item1, ICWID = p.Item2 }).ToList();

        var clusters = new WicClusteringEngine().Cluster(matches, icw, WicThreshold.Standard);

        // Every match comes out exactly once, and no cluster is left empty.
        Assert.Equal(ids, clusters.SelectMany(c => c).Order());
        Assert.DoesNotContain(clusters, c => c.Count == 0);
    }

    [Fact]
    public async Task Wic_pipeline_without_icw_returns_no_clusters()
    {
        // A single match with no in-common rows at all.
        var matches = new Dictionary<string, CL_Match> { ["x"] = new() { MatchID = "x", SharedCM = 50 } };

        var result = await WicPipeline.RunAsync(matches, new List<CL_ICW>(), new WicOptions());

        Assert.Empty(result.PrimaryClusters);
        // MatchCount is 0 even though one match was passed in, so a match with no links is not
        // counted.
        Assert.Equal(0, result.MatchCount);
    }

    [Fact]
    public void Cma_clusters_in_common_segments_and_filters_by_size()
    {
        // Each segment spans 10,000,000 from its start, so all six overlap one another; the fixed
        // values 5 and 12 are the same for every segment.
        CmaSegment Seg(string id, double start, double totalCm = 100, long snps = 1000) =>
            new(id, id, totalCm, 5, start, start + 10_000_000, 12, snps);
        // "big" (3000 cM) exceeds MaxCm 2000 and "thin" (10 SNPs) falls below MinSnps 500.
        var segments = new[]
        {
            Seg("a", 1_000_000), Seg("b", 2_000_000), Seg("c", 3_000_000),
            Seg("d", 4_000_000), // in common with nobody
            Seg("big", 5_000_000, totalCm: 3000),
            Seg("thin", 6_000_000, snps: 10),
        };
        // a, b and c form a closed triangle of in-common pairs; d appears in none.
        var icw = new[] { new CmaIcwPair("a", "b"), new CmaIcwPair("b", "c"), new CmaIcwPair("c", "a") };

        var result = CmaAnalyzer.Analyze(segments, icw, new CmaOptions(MinCm: 20, MaxCm: 2000, MinSnps: 500));

        var chr = Assert.Single(result.Chromosomes);
        // Only the size filters remove rows: d stays as a row although it joins no cluster.
        Assert.Equal(new[] { "a", "b", "c", "d" }, chr.Rows.Select(r => r.MatchId));
        Assert.Equal(1, chr.ClusterCount);
        // ClusterOf gives 0 for an unclustered row and numbers clusters from 1.
        Assert.Equal(new[] { 1, 1, 1, 0 }, Enumerable.Range(0, 4).Select(chr.ClusterOf));
        // The positional options are MinCm, MaxCm and MinSnps; a Chromosome filter of 6 matches
        // none of these segments and leaves no chromosomes.
        Assert.Empty(CmaAnalyzer.Analyze(segments, icw, new CmaOptions(20, 2000, 500, Chromosome: 6)).Chromosomes);
    }
}
