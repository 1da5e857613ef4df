using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Consolidates repeated calculations from DAG building phase.
/// Computes cluster statistics once and provides them for reuse across metrics and analysis.
/// </summary>
public static class ClusterAnalyzer
{
    /// <summary>
    /// Analyzes a set of clusters and returns comprehensive statistics.
    /// This computation is reused in many places - calculate once, use everywhere.
    /// </summary>
    public static ClusterStats Analyze(List<Node> primaryClusters)
    {
        // An empty list yields all-zero stats, so LargestClusterIndex is 0 rather than a cluster
        // number.
        if (primaryClusters.Count == 0)
            return new ClusterStats();

        var clusterSizes = primaryClusters.Select(c => c.GetOrderedLeafNodes().Count()).ToList();
        int largestClusterSize = 0;
        int largestClusterIndex = 0;

        for (int i = 0; i < clusterSizes.Count; i++)
        {
            // Strict comparison keeps the earliest cluster on ties; if every cluster is empty the
            // index stays 0.
            if (clusterSizes[i] > largestClusterSize)
            {
                largestClusterSize = clusterSizes[i];
                largestClusterIndex = i + 1; // 1-indexed
            }
        }

        // Example: sizes 3, 1, 2 give total 6, average 2.0, largest #1 (3) and one singleton.
        int totalClustered = clusterSizes.Sum();

        return new ClusterStats
        {
            TotalMatchesClustered = totalClustered,
            NumberOfClusters = primaryClusters.Count,
            AverageClusterSize = primaryClusters.Count > 0 ? totalClustered / (double)primaryClusters.Count : 0,
            LargestClusterSize = largestClusterSize,
            LargestClusterIndex = largestClusterIndex,
            Singletons = clusterSizes.Count(s => s == 1)
        };
    }

    /// <summary>
    /// Formats cluster statistics as a one-line summary.
    /// </summary>
    public static string FormatSummary(ClusterStats stats) =>
        $"Clusters: {stats.NumberOfClusters} | Total: {stats.TotalMatchesClustered} | " +
        $"Avg: {stats.AverageClusterSize:F1} | Largest: #{stats.LargestClusterIndex} ({stats.LargestClusterSize}) | " +
        $"Singletons: {stats.Singletons}";
}
