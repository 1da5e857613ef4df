namespace Dormedex.Core.Dna;

/// <summary>
/// Converts a total-shared-cM figure into an estimated relationship band.
/// </summary>
public static class RelationshipEstimator
{
    /// <summary>
    /// Map shared cM to a human-readable estimated relationship; "" when 0 cM.
    /// </summary>
    public static string Estimate(double sharedCm) =>
        sharedCm <= 0 ? "" :
        sharedCm < 18  ? "Distant Cousin" :
        sharedCm < 72  ? "4th Cousin" :
        sharedCm < 144 ? "3rd Cousin" :
        sharedCm < 418 ? "2nd Cousin" :
        sharedCm < 1139 ? "1st Cousin" : "Close Family";
}
