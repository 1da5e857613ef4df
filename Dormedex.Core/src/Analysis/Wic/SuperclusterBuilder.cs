namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Builds superclusters by grouping related primary WIC clusters.
/// </summary>
public static class SuperclusterBuilder
{
    /// <summary>
    /// Builds superclusters from primary clusters using ICW relationships.
    /// </summary>
    /// <param name="primaryClusters">Primary clusters from the clustering engine.</param>
    /// <param name="icwData">ICW data linking matches.</param>
    /// <param name="clusterableMatches">ClusterableMatch objects with indices matching primaryClusters aggregate indices.</param>
    /// <param name="overlapThreshold">Minimum overlap ratio.</param>
    /// <param name="progressCallback">Progress reporter.</param>
    public static List<Supercluster> Build(
        List<Node> primaryClusters,
        List<CL_ICW> icwData,
        List<ClusterableMatch> clusterableMatches,
        double overlapThreshold = 0.15,
        Action<string>? progressCallback = null)
    {
        // With no clusters the loop below would never run, so this returns early.
        if (primaryClusters.Count == 0)
            return [];

        // Build index-to-MatchId lookup from the Index property
        var indexToMatchId = clusterableMatches
            .ToDictionary(m => m.Index, m => m.Match.TestGuid);

        // Build ICW lookup: for each MatchID, the set of matches it shares ICW records with
        var icwLookup = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var icw in icwData)
        {
            if (string.IsNullOrEmpty(icw.MatchID) || string.IsNullOrEmpty(icw.ICWID))
                continue;

            if (!icwLookup.TryGetValue(icw.MatchID, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                icwLookup[icw.MatchID] = set;
            }
            set.Add(icw.ICWID);
        }

        // Pre-compute match ID sets for each primary cluster (resolve indices to MatchIDs)
        var clusterMatchIds = primaryClusters.Select(cluster =>
            new HashSet<string>(
                cluster.GetOrderedLeafNodes()
                    .Where(leaf => indexToMatchId.ContainsKey(leaf.Index))
                    .Select(leaf => indexToMatchId[leaf.Index]),
                StringComparer.OrdinalIgnoreCase)).ToList();

        // Repeatedly seed with the largest unassigned cluster
        var superclusters = new List<Supercluster>();
        // Holds positions in primaryClusters. The loop ends once every position has been assigned
        // to exactly one supercluster.
        var assigned = new HashSet<int>();

        int nextId = 0;
        int initialCount = primaryClusters.Count;

        while (assigned.Count < initialCount)
        {
            if (progressCallback != null)
                progressCallback($"Superclustering: {assigned.Count}/{initialCount}");

            // Find the largest unassigned cluster
            int seedIndex = -1;
            int maxChildren = -1;
            for (int i = 0; i < primaryClusters.Count; i++)
            {
                // Strict greater-than means that, among equal sizes, the earliest cluster becomes
                // the seed.
                if (!assigned.Contains(i) && primaryClusters[i].NumChildren > maxChildren)
                {
                    seedIndex = i;
                    maxChildren = primaryClusters[i].NumChildren;
                }
            }

            // Should be unreachable while unassigned clusters remain; guards against an endless
            // loop.
            if (seedIndex < 0)
                break;

            var sc = new Supercluster { Id = nextId++ };
            sc.PrimaryClusters.Add(primaryClusters[seedIndex]);
            assigned.Add(seedIndex);

            var seedMatchIds = clusterMatchIds[seedIndex];

            // Related clusters are matched against the seed only, not against other members
            // already added, so grouping does not chain.
            var relatedClusters = FindRelatedClusters(
                primaryClusters, clusterMatchIds, seedMatchIds,
                icwLookup, assigned, overlapThreshold);

            foreach (int idx in relatedClusters)
            {
                sc.PrimaryClusters.Add(primaryClusters[idx]);
                assigned.Add(idx);
            }

            superclusters.Add(sc);
        }

        return superclusters;
    }

    /// <summary>
    /// Finds all unassigned clusters that share ICW overlap with the seed cluster.
    /// Formula: intersectionCount / candidate.Count / seed.Count > threshold.
    /// </summary>
    private static List<int> FindRelatedClusters(
        List<Node> primaryClusters,
        List<HashSet<string>> clusterMatchIds,
        HashSet<string> seedMatchIds,
        Dictionary<string, HashSet<string>> icwLookup,
        HashSet<int> assigned,
        double overlapThreshold)
    {
        var related = new List<int>();

        // Process unassigned indices, largest clusters first
        foreach (int i in Enumerable.Range(0, primaryClusters.Count)
            .Where(i => !assigned.Contains(i))
            .OrderByDescending(i => primaryClusters[i].NumChildren))
        {
            var candidateMatchIds = clusterMatchIds[i];

            // Count ICW links from the seed's matches into the candidate's matches
            int intersectionCount = 0;
            foreach (string mid in seedMatchIds)
            {
                // Counts ICW links, not distinct matches, so one candidate match linked from
                // several seed matches is counted more than once.
                if (icwLookup.TryGetValue(mid, out var icwSet))
                {
                    intersectionCount += icwSet.Count(candidateMatchIds.Contains);
                }
            }

            // common / candidate.Count / seed.Count > threshold
            double overlapScore = (double)intersectionCount / candidateMatchIds.Count / seedMatchIds.Count;

            // The comparison is strict, so a score exactly equal to the threshold is not merged.
            if (overlapScore > overlapThreshold)
            {
                related.Add(i);
            }
        }

        return related;
    }

    /// <summary>
    /// Builds lookup arrays from superclusters. Used by the figure renderer.
    /// </summary>
    public static (List<int> ClusterIdPerLeaf, List<int> SuperclusterIdPerLeaf) BuildAssignments(
        List<LeafNode> orderedLeaves,
        List<Node> primaryClusters,
        List<Supercluster> superclusters)
    {
        // Map aggregate index -> cluster id (0..N-1)
        var aggregateToClusterId = new Dictionary<int, int>();
        // If a leaf appears in several clusters, the last one wins.
        for (int c = 0; c < primaryClusters.Count; c++)
        {
            foreach (var leaf in primaryClusters[c].GetOrderedLeafNodes())
                aggregateToClusterId[leaf.Index] = c;
        }

        // Map cluster id -> supercluster id
        var clusterToSc = new Dictionary<int, int>();
        foreach (var sc in superclusters)
        {
            foreach (var cluster in sc.PrimaryClusters)
            {
                // Matches by reference, so clusters not taken from primaryClusters are skipped.
                int clusterId = primaryClusters.IndexOf(cluster);
                if (clusterId >= 0)
                    clusterToSc[clusterId] = sc.Id;
            }
        }

        var clusterIdPerLeaf = new List<int>(orderedLeaves.Count);
        var superclusterIdPerLeaf = new List<int>(orderedLeaves.Count);

        foreach (var leaf in orderedLeaves)
        {
            // Leaves outside every primary cluster, or outside every supercluster, get -1.
            int clusterId = aggregateToClusterId.TryGetValue(leaf.Index, out int c) ? c : -1;
            int scId = clusterId >= 0 && clusterToSc.TryGetValue(clusterId, out int s) ? s : -1;

            clusterIdPerLeaf.Add(clusterId);
            superclusterIdPerLeaf.Add(scId);
        }

        return (clusterIdPerLeaf, superclusterIdPerLeaf);
    }
}
