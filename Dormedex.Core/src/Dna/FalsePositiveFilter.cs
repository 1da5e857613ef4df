namespace Dormedex.Core.Dna;

/// <summary>Interval filter for false-positive regions.</summary>
public static class FalsePositiveFilter
{
    /// <summary>True when the segment overlaps any false-positive interval on the same chromosome.</summary>
    public static bool IsExcluded(int chr, double start, double end,
        IReadOnlyList<FalsePositiveRegion> regions)
    {
        foreach (var r in regions)
        {
            // Closed intervals: a segment whose end equals a region's start still counts as
            // excluded.
            if (r.Chr == chr && start <= r.End && end >= r.Start)
            {
                return true;
            }
        }
        return false;
    }
}
