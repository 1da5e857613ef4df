/*
 * Contract for measuring the distance between two integer-keyed coordinate sets and for selecting
 * which keys of one set count as significant.
 */
using System.Collections.Generic;

namespace Dormedex.Core.Analysis.Wic
{
    public interface IDistanceMetric
    {
        double Calculate(Dictionary<int, double> coords1, Dictionary<int, double> coords2);
        IEnumerable<int> SignificantCoordinates(Dictionary<int, double> coords);
    }
}
