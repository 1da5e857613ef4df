namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// A node of the clustering tree: a single match (<see cref="LeafNode"/>) or a group of them.
    /// Coords are sparse correlation coordinates keyed by match index.
    /// </summary>
    public abstract class Node
    {
        protected Node(int numChildren, IDistanceMetric distanceMetric)
        {
            NumChildren = numChildren;
            DistanceMetric = distanceMetric;
        }

        /// <summary>Number of leaves under this node.</summary>
        public int NumChildren { get; }

        public IDistanceMetric DistanceMetric { get; }

        /// <summary>The leaf at each end of the node's display order.</summary>
        public LeafNode? FirstLeaf { get; protected set; }

        public LeafNode? SecondLeaf { get; protected set; }

        public Dictionary<int, double> Coords { get; protected set; } = new();

        public virtual IEnumerable<int> AllSignificantLeafCoords() => DistanceMetric.SignificantCoordinates(Coords);

        public abstract IEnumerable<LeafNode> GetOrderedLeafNodes();

        /// <summary>Reverses the display order of the node's leaves.</summary>
        public abstract void Reverse();
    }

    /// <summary>One match, keyed by its ClusterableMatch index.</summary>
    public class LeafNode : Node
    {
        public LeafNode(int index, float[] coords, IDistanceMetric distanceMetric)
            : base(1, distanceMetric)
        {
            Index = index;
            FirstLeaf = this;
            SecondLeaf = this;
            for (int i = 0; i < coords.Length; i++)
            {
                if (coords[i] != 0)
                    Coords[i] = coords[i];
            }
        }

        public int Index { get; }

        public override IEnumerable<LeafNode> GetOrderedLeafNodes()
        {
            yield return this;
        }

        public override void Reverse()
        {
        }
    }
}
