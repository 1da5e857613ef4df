namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Statistical summary of clustering solution quality.
/// Consolidates repeated calculations for reuse across metrics.
/// </summary>
public class ClusterStats
{
    public int TotalMatchesClustered { get; set; }
    public int NumberOfClusters { get; set; }
    public double AverageClusterSize { get; set; }
    public int LargestClusterSize { get; set; }
    /// <summary>
    /// 1-based position in the analyzed list; 0 means no non-empty cluster was found.
    /// </summary>
    public int LargestClusterIndex { get; set; }
    public int Singletons { get; set; }
}
