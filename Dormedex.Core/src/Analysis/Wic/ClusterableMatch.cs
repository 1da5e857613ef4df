using System.Collections.Generic;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// A match paired with the set of coordinate indices it overlaps on, used as input for
    /// correlation and distance calculations.
    /// </summary>
    public class ClusterableMatch
    {
        /// <summary>
        /// Index is the key used for CorrelationMatrix, MatchesByIndex and leaf nodes, so it must
        /// be unique across one pipeline run.
        /// </summary>
        public int Index { get; set; }

        public Match Match { get; set; } = new();

        /// <summary>
        /// Set of coordinate indices where this person's segments overlap with other matched persons.
        /// </summary>
        public HashSet<int> Coords { get; set; } = new();

        /// <summary>
        /// The overlap count is derived from Coords, so replacing Coords changes it.
        /// </summary>
        public int Count => Coords.Count;

        public ClusterableMatch(int index, Match match, HashSet<int> coords)
        {
            Index = index;
            Match = match;
            Coords = coords;
        }
    }
}
