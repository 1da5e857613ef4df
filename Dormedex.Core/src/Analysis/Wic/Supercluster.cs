namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Groups related primary clusters by shared ICW overlap.
/// </summary>
public class Supercluster
{
    public int Id { get; set; }
    public List<Node> PrimaryClusters { get; set; } = [];
    /// <summary>
    /// Sums the NumChildren of every member cluster; zero when there are none.
    /// </summary>
    public int TotalMatchCount => PrimaryClusters.Count > 0
        ? PrimaryClusters.Sum(c => c.NumChildren)
        : 0;
}
