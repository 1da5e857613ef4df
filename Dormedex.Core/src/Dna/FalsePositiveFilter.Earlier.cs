namespace Dormedex.Core.Dna;

/// <summary>
/// Exclusion is a plain linear scan, so the cost grows with the number of regions times the number
/// of segments.
/// </summary>
public static class FalsePositiveFilter
{
    /// <summary>
    /// Returns <c>true</c> when the segment overlaps any region in
    /// <paramref name="regions"/> on the same chromosome.
    /// Uses permissive overlap: partial overlap counts.
    /// </summary>
    public static bool IsExcluded(
        int chr,
        double start,
        double end,
        IReadOnlyList<FalsePositiveRegion> regions)
    {
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            // A segment only counts as excluded against regions on its own chromosome.
            if (r.Chr != chr) continue;
            // permissive overlap: any shared bp
            if (start <= r.End && end >= r.Start) return true;
        }

        // An empty region list never excludes anything.
        return false;
    }
}
