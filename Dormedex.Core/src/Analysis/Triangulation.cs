using Dormedex.Core.Dna;

namespace Dormedex.Core.Analysis;

/// <summary>
/// Simple segment triangulation: given DNA match segments, finds per chromosome groups of
/// three or more matches whose segments overlap and which are pairwise flagged as in
/// common with each other.
/// </summary>
public static class Triangulation
{
    /// <summary>A DNA match's segment on a chromosome.</summary>
    public readonly record struct MatchSegment(long RelativeId, int Chr, double Start, double End, double Cm);

    /// <summary>A set of mutually overlapping, mutually in-common segments.</summary>
    public sealed record Group(int Chr, double Start, double End, IReadOnlyList<long> MemberIds)
    {
        public int Size => MemberIds.Count;
    }

    /// <summary>
    /// Finds triangulation groups: per chromosome, builds a graph where an edge connects
    /// two segments that overlap (allowing <paramref name="slack"/>) and whose matches are
    /// flagged in common with each other, then grows clusters of mutually connected
    /// segments and keeps those with at least <paramref name="minGroupSize"/> members.
    /// <paramref name="icw"/> is the set of (RelativeId, OtherId) pairs flagged in common.
    /// </summary>
    public static IReadOnlyList<Group> FindGroups(
        IEnumerable<MatchSegment> segments,
        IReadOnlySet<(long, long)> icw,
        int minGroupSize = 3,
        double slack = SegmentGeometry.DefaultOverlapSlack)
    {
        // A pair may be recorded in either order.
        bool AreIcw(long a, long b) => icw.Contains((a, b)) || icw.Contains((b, a));

        var groups = new List<Group>();

        foreach (var chrSegments in segments.GroupBy(s => s.Chr))
        {
            // Sorting by start fixes the seed order: segments are tried as seeds left to right,
            // and each adjacency list ends up in ascending index order.
            var segs = chrSegments.OrderBy(s => s.Start).ToList();
            int n = segs.Count;

            // Build adjacency: edge between i and j iff overlap and i--j flagged ICW.
            var adjacency = new List<int>[n];
            for (int i = 0; i < n; i++) adjacency[i] = new List<int>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    if (!SegmentGeometry.Overlaps(segs[i].Start, segs[i].End, segs[j].Start, segs[j].End, slack))
                        continue;
                    if (!AreIcw(segs[i].RelativeId, segs[j].RelativeId))
                        continue;
                    adjacency[i].Add(j);
                    adjacency[j].Add(i);
                }

            // Clusters of mutually connected segments, size >= minGroupSize.
            var seen = new bool[n];
            // Greedy growth, not a maximum clique search: the earliest compatible neighbours win,
            // so a different order can give different groups.
            for (int i = 0; i < n; i++)
            {
                if (seen[i]) continue;
                var cluster = new List<int> { i };
                foreach (var cand in adjacency[i])
                {
                    if (seen[cand]) continue;
                    // The candidate must be connected to every current cluster member.
                    if (cluster.All(m => m == cand || adjacency[m].Contains(cand)))
                        cluster.Add(cand);
                }

                // An undersized cluster leaves its members unmarked, so they can still seed or
                // join a later group. Members of a kept group join no other group.
                if (cluster.Count < minGroupSize) continue;
                foreach (var idx in cluster) seen[idx] = true;

                // The group spans the part all members share, e.g. 10–50, 20–60 and 30–40 give
                // 30–40.
                double start = cluster.Max(m => segs[m].Start);
                double end = cluster.Min(m => segs[m].End);
                groups.Add(new Group(segs[i].Chr, start, end, cluster.Select(m => segs[m].RelativeId).OrderBy(id => id).ToList()));
            }
        }

        // Largest groups first, ties by chromosome. OrderBy is stable, so equal keys keep
        // discovery order.
        return groups.OrderByDescending(g => g.Size).ThenBy(g => g.Chr).ToList();
    }
}
