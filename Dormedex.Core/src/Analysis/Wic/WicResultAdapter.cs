using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Converts WIC clustering output into structured clustering trees.
    /// 
    /// The WIC tool produces flat clusters — groups of matched persons that share
    /// DNA segments. This adapter builds clustering trees where:
    ///   - Each multi-member WIC cluster becomes a WicClusterNode
    ///   - Singleton WIC clusters become LeafNodes directly
    /// </summary>
    public static class WicResultAdapter
    {
        /// <summary>
        /// Adapt WIC clustering output into clustering tree nodes.
        /// </summary>
        /// <param name="wicClusters">
        /// List of clusters from WIC clustering.
        /// Each cluster is a list of TestGuids (match IDs).
        /// </param>
        /// <param name="clusterableMatches">
        /// ClusterableMatch list from adapter pipeline (has Index + Match data).
        /// </param>
        /// <param name="correlationMatrix">
        /// Per-match correlation coords from AppearanceWeightedMatrixBuilder.
        /// </param>
        /// <param name="distanceMetric">Distance formula for node calculations.</param>
        /// <returns>
        /// Tuple of (primary clusters as Node list, ordered leaf nodes).
        /// </returns>
        public static (List<Node> PrimaryClusters, List<LeafNode> OrderedLeaves) Adapt(
            List<List<string>> wicClusters,
            List<ClusterableMatch> clusterableMatches,
            ConcurrentDictionary<int, float[]> correlationMatrix,
            IDistanceMetric distanceMetric)
        {
            // Build lookup: Match.TestGuid -> ClusterableMatch
            var guidToMatch = new Dictionary<string, ClusterableMatch>(StringComparer.OrdinalIgnoreCase);
            // The lookup ignores case, and on a duplicate TestGuid the first match wins.
            foreach (var cm in clusterableMatches)
            {
                if (cm.Match?.TestGuid != null)
                    guidToMatch.TryAdd(cm.Match.TestGuid, cm);
            }

            var primaryClusters = new List<Node>();
            var orderedLeaves = new List<LeafNode>();
            var usedIndices = new HashSet<int>();

            // Each match index is placed at most once, in the first WIC cluster that lists it.
            // Later repeats are skipped, so one person never appears in two clusters.
            foreach (var wicCluster in wicClusters)
            {
                var members = new List<LeafNode>();

                foreach (var guid in wicCluster)
                {
                    // GUIDs that are unknown or have no correlation coordinates are dropped
                    // silently, which can shrink a WIC cluster down to one member or none.
                    if (!guidToMatch.TryGetValue(guid, out var cm))
                        continue;
                    if (!correlationMatrix.TryGetValue(cm.Index, out var coords))
                        continue;
                    if (usedIndices.Contains(cm.Index))
                        continue;

                    members.Add(new LeafNode(cm.Index, coords, distanceMetric));
                    usedIndices.Add(cm.Index);
                }

                if (members.Count == 0) continue;

                // A cluster reduced to one member becomes a bare leaf and does not count as a
                // primary cluster.
                if (members.Count == 1)
                {
                    // Singleton — add directly as leaf
                    orderedLeaves.Add(members[0]);
                }
                else
                {
                    // Multi-member cluster — build WicClusterNode
                    // Order members by SharedCM descending for visual consistency
                    members.Sort((a, b) =>
                    {
                        // Each comparison does a linear search, so sorting costs roughly n log n ×
                        // N, where N is the total number of clusterable matches.
                        var am = clusterableMatches.FirstOrDefault(m => m.Index == a.Index);
                        var bm = clusterableMatches.FirstOrDefault(m => m.Index == b.Index);
                        return (bm?.Match?.SharedCentimorgans ?? 0)
                            .CompareTo(am?.Match?.SharedCentimorgans ?? 0);
                    });

                    // Leaves are added to orderedLeaves right after sorting, so each cluster's
                    // members stay next to each other in the leaf order.
                    primaryClusters.Add(new WicClusterNode(members, distanceMetric));
                    orderedLeaves.AddRange(members);
                }
            }

            // Add any matches that weren't assigned to clusters (singleton leaves)
            foreach (var cm in clusterableMatches)
            {
                // Matches that no WIC cluster claimed are added at the end, after all clustered
                // leaves, and only if they have coordinates.
                if (usedIndices.Contains(cm.Index)) continue;
                if (correlationMatrix.TryGetValue(cm.Index, out var coords))
                {
                    orderedLeaves.Add(new LeafNode(cm.Index, coords, distanceMetric));
                }
            }

            return (primaryClusters, orderedLeaves);
        }
    }

    /// <summary>
    /// A Node subclass for WIC cluster membership.
    /// </summary>
    public class WicClusterNode : Node
    {
        /// <summary>
        /// Leaf order here is the display order; Reverse changes it in place.
        /// </summary>
        private readonly List<LeafNode> _leaves;

        /// <summary>
        /// FirstLeaf and SecondLeaf are the ends of the leaf list, so they must be reassigned
        /// whenever the list order changes.
        /// </summary>
        public WicClusterNode(List<LeafNode> leaves, IDistanceMetric distanceMetric)
            : base(leaves.Count, distanceMetric)
        {
            _leaves = leaves;
            if (leaves.Count > 0)
            {
                FirstLeaf = leaves[0];
                SecondLeaf = leaves[leaves.Count - 1];
            }

            // Union all coords from members
            Coords = new Dictionary<int, double>();
            // Union of member coordinates; where members share a key, the larger value is kept.
            foreach (var leaf in leaves)
            {
                foreach (var kv in leaf.Coords)
                {
                    if (!Coords.ContainsKey(kv.Key))
                        Coords[kv.Key] = kv.Value;
                    else if (kv.Value > Coords[kv.Key])
                        Coords[kv.Key] = kv.Value; // keep strongest overlap
                }
            }
        }

        public override IEnumerable<int> AllSignificantLeafCoords() =>
            _leaves.SelectMany(l => l.AllSignificantLeafCoords()).Distinct();

        public override IEnumerable<LeafNode> GetOrderedLeafNodes() => _leaves;

        /// <summary>
        /// Reverses the shared list in place; the caller passed this same list and also added its
        /// leaves to orderedLeaves, but only this node's copy of the order changes.
        /// </summary>
        public override void Reverse()
        {
            _leaves.Reverse();
            if (_leaves.Count > 0)
            {
                FirstLeaf = _leaves[0];
                SecondLeaf = _leaves[_leaves.Count - 1];
            }
        }
    }
}
