namespace Dormedex.Core.Dna;

public static class SegmentGeometry
{
    /// <summary>
    /// This is 5 Mbp of slack on each side, so partial overlaps shorter than this are rejected
    /// unless one interval contains the other.
    /// </summary>
    public const double DefaultOverlapSlack = 5_000_000d;

    /// <summary>
    /// Returns <c>true</c> when two genomic intervals overlap, applying a
    /// configurable <paramref name="slack"/> (bp) at each boundary — a
    /// near-adjacency that falls within the slack window is treated as
    /// non-overlapping.  Containment is always an overlap regardless of slack.
    /// </summary>
    public static bool Overlaps(
        double s1, double e1,
        double s2, double e2,
        double slack = DefaultOverlapSlack)
    {
        var strict = s1 <= e2 && e1 >= s2;

        // Example with the default slack: s1=10M and e2=14M gives 15M > 14M, so the 4 Mbp overlap
        // is dropped.
        if (s1 + slack > e2) strict = false;
        if (e1 - slack < s2) strict = false;

        // Containment is always an overlap regardless of slack
        if (s1 >= s2 && e1 <= e2) strict = true;
        // Containment is checked last so it wins over the slack rejections above.
        if (s2 >= s1 && e2 <= e1) strict = true;

        return strict;
    }

    /// <summary>
    /// Returns <c>true</c> when a source segment triangulates with a
    /// triangulation segment boundary, using the same slack semantics as
    /// <see cref="Overlaps"/>.
    /// </summary>
    public static bool Triangulates(
        double s,  double e,
        double ts, double te,
        double slack = DefaultOverlapSlack)
    {
        // Only containment of the source in the boundary restores a match here; unlike Overlaps,
        // the reverse direction does not.
        var isMatch = s <= te && e >= ts;

        if (s + slack > te) isMatch = false;
        if (e - slack < ts) isMatch = false;

        // Segment lies within the triangulation boundary
        if (s >= ts && e <= te) isMatch = true;

        return isMatch;
    }

    /// <summary>
    /// Returns the number of base pairs shared by two intervals.
    /// </summary>
    public static double SharedLength(
        double s1, double e1,
        double s2, double e2)
    {
        var start = Math.Max(s1, s2);
        var end   = Math.Min(e1, e2);
        // Disjoint intervals give 0 rather than a negative length.
        return Math.Max(0, end - start);
    }
}
