namespace Dormedex.Core.Dna;

/// <summary>Genomic segment interval geometry shared by the match / triangulation reports.</summary>
public static class SegmentGeometry
{
    /// <summary>Default overlap slack in bp: an overlap must be larger than this to count.</summary>
    public const double DefaultOverlapSlack = 5_000_000;

    /// <summary>
    /// True when two segments overlap by more than the slack, or one fully contains the other.
    /// </summary>
    public static bool Overlaps(double s1, double e1, double s2, double e2,
        double slack = DefaultOverlapSlack)
    {
        // Order matters: the slack checks can clear the result, then containment restores it.
        // Example: 10M–20M against 17M–30M overlaps by 3M, and 20M−5M < 17M gives false. 12M–14M
        // inside 10M–30M is true, even though it is shorter than the slack.
        var result = s1 <= e2 && e1 >= s2;
        if (s1 + slack > e2) result = false;      // overlap too small
        if (e1 - slack < s2) result = false;      // overlap too small
        if (s1 >= s2 && e1 <= e2) result = true;  // s1 fully inside s2
        if (s2 >= s1 && e2 <= e1) result = true;  // s2 fully inside s1
        return result;
    }

    /// <summary>
    /// True when a segment triangulates with a window (same overlap rules + window-containment).
    /// </summary>
    public static bool Triangulates(double s, double e, double ts, double te,
        double slack = DefaultOverlapSlack)
    {
        var result = s <= te && e >= ts;
        if (s + slack > te) result = false;
        if (e - slack < ts) result = false;
        // Only a segment inside the window is restored. A window lying inside a longer segment
        // must still pass the slack checks.
        if (s >= ts && e <= te) result = true;
        return result;
    }

    /// <summary>The length of the region shared by two segments (0 when they don't overlap).</summary>
    public static double SharedLength(double s1, double e1, double s2, double e2)
    {
        var start = Math.Max(s1, s2);
        var end = Math.Min(e1, e2);
        // Clamped so that disjoint segments give 0, not a negative length.
        return Math.Max(0, end - start);
    }
}
