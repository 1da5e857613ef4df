namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// WIC clustering algorithm.
/// Finds groups of DNA matches that likely share a common ancestor using their in-common-with (ICW) data.
/// </summary>
public class WicClusteringEngine
{
    /// <summary>
    /// Maps an ICW ID to the match IDs that list it. It is rebuilt on each call to Cluster, so the
    /// engine is not safe to use from several threads at once.
    /// </summary>
    private Dictionary<string, HashSet<string>> _icwByIcwId = [];

    /// <summary>
    /// Performs WIC clustering on the given matches.
    /// </summary>
    /// <param name="matches">Dictionary of match ID to CL_Match. Matches that do not appear as an ICW ID are removed from this dictionary.</param>
    /// <param name="icwData">List of ICW records linking matches.</param>
    /// <param name="threshold">Clustering strictness threshold.</param>
    /// <param name="minClusterSize">Minimum cluster size. 0 or 1 = no minimum. Clusters below this are dissolved into singletons.</param>
    /// <param name="maxClusterSize">Maximum cluster size. 0 = no maximum. Clusters above this are dissolved into singletons.</param>
    /// <param name="progressCallback">Optional callback for progress reporting.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of clusters, where each cluster is a list of match IDs.</returns>
    public List<List<string>> Cluster(
        Dictionary<string, CL_Match> matches,
        List<CL_ICW> icwData,
        WicThreshold threshold,
        int minClusterSize = 0,
        int maxClusterSize = 0,
        Action<string>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Pare the matches first (remove matches without ICW records)
        PareMatches(matches, icwData);

        // Paring mutates the caller's dictionary, so it can become empty here.
        if (matches.Count == 0)
        {
            return [];
        }

        // Build lookup dictionary: ICW ID -> match IDs
        _icwByIcwId = [];
        foreach (var icw in icwData)
        {
            // Null IDs are grouped under an empty-string key instead of being skipped.
            string icwId = icw.ICWID ?? string.Empty;
            if (!_icwByIcwId.TryGetValue(icwId, out var matchIds))
            {
                matchIds = [];
                _icwByIcwId[icwId] = matchIds;
            }
            matchIds.Add(icw.MatchID ?? string.Empty);
        }

        var clusterList = new List<List<string>>();

        if (progressCallback != null)
        {
            progressCallback($"WIC: Clustering {matches.Count} matches (threshold: {threshold})...");
        }

        // Find highest clusters (iterative refinement)
        var highestCluster = FindHighestCluster(matches, clusterList, threshold);

        // Takes the strongest remaining cluster each round until nothing is left to cluster.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (highestCluster != null)
            {
                clusterList.Add(highestCluster);

                // If only one match remains, convert it to a singleton cluster
                if (highestCluster.Count == 1)
                {
                    var clustered = new HashSet<string>(clusterList.SelectMany(c => c));
                    foreach (var kvp in matches)
                    {
                        if (!clustered.Contains(kvp.Key))
                        {
                            clusterList.Add([kvp.Key]);
                        }
                    }
                    highestCluster = null;
                    // continue jumps to the while test, where the null value ends the loop.
                    continue;
                }

                highestCluster = FindHighestCluster(matches, clusterList, threshold);
            }
        }
        while (highestCluster != null && highestCluster.Count > 0);

        cancellationToken.ThrowIfCancellationRequested();

        if (progressCallback != null)
        {
            progressCallback("WIC: Cross-combining singleton clusters...");
        }

        // Cross-combine singletons
        CrossCombineSingletons(matches, clusterList, threshold);

        // Maximum cluster size filter — dissolve clusters that are too large
        if (maxClusterSize > 0)
        {
            var oversized = clusterList.Where(c => c.Count > maxClusterSize).ToList();
            foreach (var cluster in oversized)
            {
                clusterList.Remove(cluster);
                foreach (var matchId in cluster)
                {
                    clusterList.Add([matchId]);
                }
            }
            if (oversized.Count > 0)
            {
                progressCallback?.Invoke($"WIC: Dissolved {oversized.Count} clusters exceeding {maxClusterSize} members");
            }
        }

        // Minimum cluster size filter — dissolve clusters that are too small
        if (minClusterSize > 1)
        {
            // Singletons are excluded because they cannot be dissolved any further.
            var undersized = clusterList.Where(c => c.Count > 1 && c.Count < minClusterSize).ToList();
            foreach (var cluster in undersized)
            {
                clusterList.Remove(cluster);
                foreach (var matchId in cluster)
                {
                    clusterList.Add([matchId]);
                }
            }
            if (undersized.Count > 0)
            {
                progressCallback?.Invoke($"WIC: Dissolved {undersized.Count} clusters below {minClusterSize} members");
            }
        }

        if (progressCallback != null)
        {
            progressCallback($"WIC: Complete — {clusterList.Count} clusters");
        }

        return clusterList;
    }

    /// <summary>
    /// Finds the cluster with the most shared DNA among unclustered matches.
    /// Uses iterative refinement with a weighted split factor.
    /// </summary>
    private List<string>? FindHighestCluster(
        Dictionary<string, CL_Match> matches,
        List<List<string>> clusterList,
        WicThreshold threshold)
    {
        // Only matches not yet in any cluster are candidates.
        var allMatchesInClusters = new HashSet<string>(clusterList.SelectMany(c => c));

        var localClusterList = new List<string>();
        foreach (var kvp in matches)
        {
            if (!allMatchesInClusters.Contains(kvp.Key))
            {
                localClusterList.Add(kvp.Key);
            }
        }

        if (localClusterList.Count == 0)
        {
            return null;
        }

        // O(1) lookups for local cluster membership
        var localClusterSet = new HashSet<string>(localClusterList);

        // Initialize the link count dictionary
        var removedMatches = new HashSet<string>();
        var linkScores = new Dictionary<string, double>();

        foreach (var item in localClusterList)
        {
            if (!removedMatches.Contains(item))
            {
                int icwCount = _icwByIcwId.TryGetValue(item, out var icwMatchIds)
                    ? icwMatchIds.Count(mid => localClusterSet.Contains(mid))
                    : 0;
                // Score = in-set ICW links + 1; the +1 is taken off again in the threshold test.
                linkScores.Add(item, icwCount + 1);
            }
        }

        bool needToRecount = true;
        double thresholdWeight = GetThresholdWeight(threshold);

        while (needToRecount)
        {
            needToRecount = false;

            if (linkScores.Count == 0)
            {
                return null;
            }

            // Find the match with the fewest common ancestry hits
            string? minKey = null;
            double minValue = double.MaxValue;
            foreach (var kvp in linkScores)
            {
                if (kvp.Value < minValue)
                {
                    minValue = kvp.Value;
                    minKey = kvp.Key;
                }
            }

            if (minKey == null)
                break;

            // Drops the weakest match while its links fall below the weight times the other
            // members. Example: with 11 members at 0.5, fewer than 5 links is dropped.
            if (linkScores[minKey] - 1 < (localClusterList.Count - 1) * thresholdWeight)
            {
                needToRecount = true;

                // Remove this match from the local cluster
                removedMatches.Add(minKey);
                linkScores.Remove(minKey);

                // Update common ancestry hits for connected matches
                if (_icwByIcwId.TryGetValue(minKey, out var icwMatchIds))
                {
                    foreach (var mid in icwMatchIds)
                    {
                        if (linkScores.ContainsKey(mid))
                        {
                            // Each removal lowers the scores of its neighbours, so the loop
                            // repeats until every member meets the bar.
                            linkScores[mid] -= 1;
                        }
                    }
                }

                localClusterList.Remove(minKey);
                localClusterSet.Remove(minKey);

                // If we've whittled down to just one match, return it as a singleton
                if (localClusterList.Count == 1)
                {
                    // Ordered by score, then by shared cM, highest first.
                    return linkScores
                        .OrderByDescending(x => x.Value)
                        .ThenByDescending(x => matches[x.Key].SharedCM)
                        .Select(x => x.Key)
                        .ToList();
                }
            }
        }

        return linkScores
            .OrderByDescending(x => x.Value)
            .ThenByDescending(x => matches[x.Key].SharedCM)
            .Select(x => x.Key)
            .ToList();
    }

    /// <summary>
    /// Re-evaluates singleton clusters against all real clusters to potentially incorporate them.
    /// </summary>
    private void CrossCombineSingletons(
        Dictionary<string, CL_Match> matches,
        List<List<string>> clusterList,
        WicThreshold threshold)
    {
        double thresholdWeight = GetThresholdWeight(threshold);
        var singleOnlyClusters = new List<string>();
        var singleLookup = new Dictionary<string, List<string>>(); // lookup for removal

        foreach (var c in clusterList.Where(x => x.Count == 1))
        {
            singleOnlyClusters.Add(c.First());
            singleLookup[c.First()] = c;
        }

        var addedClusters = new HashSet<string>();

        // addedClusters is filled inside this loop, so the filter skips nothing; each singleton is
        // visited once anyway.
        foreach (var singleCluster in singleOnlyClusters.Where(x => !addedClusters.Contains(x)))
        {
            // The list still holds singletons, including the current one, so a singleton can be
            // merged into another singleton or be tested against itself.
            foreach (var cluster in clusterList)
            {
                int icwCount = 0;
                if (_icwByIcwId.TryGetValue(singleCluster, out var icwMatchIds))
                {
                    var clusterSet = new HashSet<string>(cluster);
                    icwCount = icwMatchIds.Count(mid => clusterSet.Contains(mid));
                }

                // Here the weight applies to the full cluster size, unlike the count-minus-one
                // test used when peeling. An empty ICW set passes against an empty cluster.
                if (icwCount >= cluster.Count * thresholdWeight)
                {
                    addedClusters.Add(singleCluster);
                    // The first qualifying cluster in list order wins, and it grows, which raises
                    // the bar for later singletons.
                    cluster.Add(singleCluster);
                    break;
                }
            }
        }

        // Take each combined singleton out of its own list, which may have taken in other
        // singletons meanwhile; a list left empty is removed.
        foreach (var addedCluster in addedClusters)
        {
            if (singleLookup.TryGetValue(addedCluster, out var clusterToRemove))
            {
                clusterToRemove.Remove(addedCluster);
                if (clusterToRemove.Count == 0) clusterList.Remove(clusterToRemove);
            }
        }
    }

    private static void PareMatches(Dictionary<string, CL_Match> matches, List<CL_ICW> icwData)
    {
        // Keeps only matches that appear as an ICW target.
        var icwIds = new HashSet<string>(icwData.Select(i => i.ICWID ?? string.Empty));
        foreach (var key in matches.Where(x => !icwIds.Contains(x.Key)).Select(x => x.Key).ToList())
        {
            matches.Remove(key);
        }
    }

    private static double GetThresholdWeight(WicThreshold threshold)
    {
        // A higher weight means each member needs more in-cluster links, which gives smaller,
        // tighter clusters. Unknown values fall back to Standard.
        return threshold switch
        {
            WicThreshold.Easy => 0.33,
            WicThreshold.Standard => 0.50,
            WicThreshold.Strict => 0.65,
            _ => 0.50
        };
    }

}
