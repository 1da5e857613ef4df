namespace Dormedex.Core.Dna;

public static class RelationshipEstimator
{
    /// <summary>
    /// Maps a total shared-DNA value (in cM) to a human-readable estimated
    /// relationship category. Thresholds are inclusive on the lower bound,
    /// exclusive on the upper bound.
    /// </summary>
    public static string Estimate(double sharedCm)
    {
        // Zero or negative input gives an empty string rather than a category, so callers can tell
        // "no data" from "Distant Cousin".
        if (sharedCm <= 0)    return "";
        if (sharedCm < 18)    return "Distant Cousin";
        if (sharedCm < 72)    return "4th Cousin";
        if (sharedCm < 144)   return "3rd Cousin";
        if (sharedCm < 418)   return "2nd Cousin";
        // Example: 1138.9 cM still maps to "1st Cousin", while 1139 and above fall through to
        // "Close Family".
        if (sharedCm < 1139)  return "1st Cousin";
        return "Close Family";
    }
}
