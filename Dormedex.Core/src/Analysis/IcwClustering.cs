namespace Dormedex.Core.Analysis;

public static class IcwClustering
{
    /// <summary>
    /// Orders member ids so that IcW-linked ones are adjacent: union-find clusters, biggest
    /// cluster first (ties by earliest member), members in input order within a cluster.
    /// </summary>
    public static IReadOnlyList<long> Order(
        IReadOnlyList<long> memberIds,
        IReadOnlySet<(long A, long B)> icw)
    {
        // Nodes are list positions, so a repeated id forms its own node.
        var parent = Enumerable.Range(0, memberIds.Count).ToArray();
        // Path halving keeps later Find calls short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        void Union(int a, int b) => parent[Find(a)] = Find(b);

        for (var i = 0; i < memberIds.Count; i++)
            for (var j = i + 1; j < memberIds.Count; j++)
                if (AreIcw(memberIds[i], memberIds[j], icw)) Union(i, j);

        // For example, ids [10,20,30,40] with {(40,20)} give 20, 40, 10, 30: the linked pair
        // first, then the singletons in input order.
        return memberIds
            .Select((id, i) => (id, i, root: Find(i)))
            .GroupBy(x => x.root)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Min(x => x.i))
            .SelectMany(g => g.OrderBy(x => x.i).Select(x => x.id))
            .ToList();
    }

    /// <summary>
    /// Pair order is ignored, so the set needs each link in only one direction.
    /// </summary>
    public static bool AreIcw(long a, long b, IReadOnlySet<(long A, long B)> icw) =>
        icw.Contains((a, b)) || icw.Contains((b, a));
}
