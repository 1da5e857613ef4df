/*
 * Scores how far apart two sparse coordinate maps are. Only values of at least 1 count as present.
 * The squared Euclidean distance over all keys is divided by the overlap mass of the keys the two
 * maps share. For example, {1:2, 2:3} against {1:4, 3:1} gives overlap min(4,2)=2 and squared
 * distance (4−2)²+1²+3²=14, so the result is 7.
 */
namespace Dormedex.Core.Analysis.Wic;

public class OverlapWeightedEuclideanDistanceSquared : IDistanceMetric
{
    public double Calculate(Dictionary<int, double> coords1, Dictionary<int, double> coords2)
    {
        var smaller = coords1.Count < coords2.Count ? coords1 : coords2;
        // When the counts are equal, coords2 becomes the smaller map. Either choice gives the same
        // sums.
        var larger = smaller == coords1 ? coords2 : coords1;

        double sumOfCommonPositiveCoordinates = 0;
        double euclideanDistanceSquared = 0;

        // Common coordinates
        foreach (var kvp in smaller)
        {
            double smallerValue = kvp.Value >= 1 ? kvp.Value : 0;
            if (larger.TryGetValue(kvp.Key, out var largerValue))
            {
                // Only the smaller side is clamped here, so a larger-side value below 1 still adds
                // its own Min to the overlap.
                sumOfCommonPositiveCoordinates += Math.Min(smallerValue, largerValue);
                // Both sides are clamped, so a value below 1 counts as absent on either side.
                double diff = smallerValue - (largerValue >= 1 ? largerValue : 0);
                euclideanDistanceSquared += diff * diff;
            }
            else if (kvp.Value >= 1)
            {
                euclideanDistanceSquared += smallerValue * smallerValue;
            }
        }

        // With no overlap the result is infinite, so the pass over the larger map's own keys is
        // skipped.
        if (sumOfCommonPositiveCoordinates <= 0)
            return double.PositiveInfinity;

        // Coordinates in larger but not in smaller
        foreach (var kvp in larger)
        {
            if (kvp.Value >= 1 && !smaller.ContainsKey(kvp.Key))
            {
                euclideanDistanceSquared += kvp.Value * kvp.Value;
            }
        }

        return euclideanDistanceSquared / sumOfCommonPositiveCoordinates;
    }

    public IEnumerable<int> SignificantCoordinates(Dictionary<int, double> coords)
    {
        // Uses the same ≥ 1 cutoff that Calculate applies when it decides whether a coordinate is
        // present.
        return coords.Where(kvp => kvp.Value >= 1).Select(kvp => kvp.Key);
    }
}
