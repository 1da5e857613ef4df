/*
 * Aggregates ancestor rows for clusterable matches and links matches that share an ancestor. Build
 * first derives lookups from the index maps and the leaf order, then filters the rows and
 * pre-creates one stat entry per row object. It then walks the rows once, recording each row's
 * cluster number, match id and labeled display name. Every two different matches with rows sharing
 * a normalized surname/given-name key are linked in an overlay keyed by the ordered match-id pair.
 * Newly created pairs can be streamed to a callback in batches while the overlay grows.
 */
namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Per-ancestor aggregation of clusters and match names, and the list of match pairs
/// that share an ancestor (same surname and given name). Only ancestor rows whose match
/// id is among the clusterable matches are processed.
/// </summary>
public static class AncestorOverlayBuilder
{
    /// <summary>
    /// Example: Surname "O'Brien" with Given "J." gives "OBRIEN|J". A null part contributes
    /// nothing, so a null given name yields "OBRIEN|". Uppercasing uses the current culture.
    /// </summary>
    internal static string KeyOf(CL_Ancestor a) => a.Surname?.Replace("'", "").ToUpper() + "|" + a.Given?.Replace(".", "").ToUpper();

    /// <summary>
    /// Builds the match-pair overlay and the per-ancestor stat entries.
    /// </summary>
    public static (Dictionary<(string M1, string M2), List<string>> Overlay, Dictionary<CL_Ancestor, AncestorStatEntry> CompactAncestors) Build(
        List<CL_Ancestor> ancestors,
        List<LeafNode> orderedLeaves,
        List<int> clusterAssignments,
        Dictionary<int, ClusterableMatch> matchesByIndex,
        Dictionary<string, CL_Match> rawMatches,
        Action<string>? progressCallback = null,
        Action<List<(string M1, string M2)>>? onNewOverlayPairs = null,
        int batchSize = 100)
    {
        var overlay = new Dictionary<(string M1, string M2), List<string>>();
        var compactAncestors = new Dictionary<CL_Ancestor, AncestorStatEntry>();

        if (ancestors.Count == 0)
            return (overlay, compactAncestors);

        // Numeric index -> match id (TestGuid).
        var indexToMatchId = new Dictionary<int, string>();
        foreach (var kvp in matchesByIndex)
            indexToMatchId[kvp.Key] = kvp.Value.Match.TestGuid;

        var leafIndexToOrder = new Dictionary<int, int>();
        var leafIndexToCluster = new Dictionary<int, int>();
        for (int i = 0; i < orderedLeaves.Count; i++)
        {
            var leaf = orderedLeaves[i];
            leafIndexToOrder[leaf.Index] = i;
            // clusterAssignments is read by leaf position, so it must hold at least
            // orderedLeaves.Count items or this throws.
            leafIndexToCluster[leaf.Index] = clusterAssignments[i];
        }

        // Case-insensitive, so a row whose MatchID differs from the match's TestGuid only in
        // letter case is still kept.
        var validMatchIds = new HashSet<string>(indexToMatchId.Values, StringComparer.OrdinalIgnoreCase);
        // The "Unknown" test is case-sensitive. Rows without a surname or match id, or tied to a
        // match outside matchesByIndex, get no entry and take part in no pair.
        var filteredAncestors = ancestors.Where(a =>
            !string.IsNullOrEmpty(a.Surname) && a.Surname != "Unknown" &&
            !string.IsNullOrEmpty(a.MatchID) && validMatchIds.Contains(a.MatchID)).ToArray();

        progressCallback?.Invoke($"Processing {filteredAncestors.Length} ancestor records...");

        // Pre-create one stat entry per ancestor row, grouped by ancestor key.
        var entriesByKey = new Dictionary<string, List<(CL_Ancestor Row, AncestorStatEntry Entry)>>();
        foreach (var a in filteredAncestors)
        {
            var key = KeyOf(a);
            bool rowPresent = false;
            // The same row object listed twice gets only one entry, while distinct rows with equal
            // values each get their own.
            if (entriesByKey.TryGetValue(key, out var group))
                foreach (var g in group)
                    if (ReferenceEquals(g.Row, a)) { rowPresent = true; break; }
            if (rowPresent) continue;

            var entry = new AncestorStatEntry();
            compactAncestors[a] = entry;
            if (group == null)
            {
                group = new List<(CL_Ancestor, AncestorStatEntry)>();
                entriesByKey[key] = group;
            }
            group.Add((a, entry));
        }

        // Build lookup dictionary for quick key checks
        var allAncestorsByKey = new Dictionary<string, List<CL_Ancestor>>();
        // Unlike entriesByKey, this keeps every row including repeats, so the pair scan sees all
        // rows sharing a key.
        foreach (var a in filteredAncestors)
        {
            string key = KeyOf(a);
            if (!allAncestorsByKey.TryGetValue(key, out var list))
            {
                list = new List<CL_Ancestor>();
                allAncestorsByKey[key] = list;
            }
            list.Add(a);
        }

        // Match id -> numeric index (first one wins).
        var idToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in indexToMatchId)
        {
            if (!idToIndex.ContainsKey(kvp.Value))
                idToIndex[kvp.Value] = kvp.Key;
        }

        int processedCount = 0;
        // New overlay pairs are reported every batchSize ancestors and at the end.
        var pendingCollected = onNewOverlayPairs != null ? new List<(string M1, string M2)>() : null;
        foreach (var ancestor in filteredAncestors)
        {
            processedCount++;
            // Progress is reported every 100 rows, independent of batchSize.
            if (processedCount % 100 == 0 && progressCallback != null)
                progressCallback($"Processing ancestors: {processedCount}/{filteredAncestors.Length}");

            var matchId = ancestor.MatchID;
            var ancestorKey = KeyOf(ancestor);

            AncestorStatEntry? entry = null;
            if (entriesByKey.TryGetValue(ancestorKey, out var rows))
            foreach (var g in rows)
                if (ReferenceEquals(g.Row, ancestor)) { entry = g.Entry; break; }

            if (entry != null)
            {
                // Add cluster info
                if (idToIndex.TryGetValue(matchId, out int matchNumericId))
                {
                    // The match's numeric index is looked up as a leaf Index. A match with no leaf
                    // gets no cluster number but still gets its id, and its name is labeled with
                    // cluster -1.
                    if (leafIndexToCluster.TryGetValue(matchNumericId, out int clusterNum))
                    {
                        string clusterStr = clusterNum.ToString();
                        if (!entry.ClusterNumbers.Contains(clusterStr))
                            entry.ClusterNumbers.Add(clusterStr);
                    }
                    // Add match ID
                    if (!entry.MatchIDs.Contains(matchId))
                        entry.MatchIDs.Add(matchId);
                    // Add match name as "Cluster {n} - {name}"; the admin name falls back to
                    // the match id, the cluster to -1.
                    string rawName = rawMatches.TryGetValue(matchId, out var m) ? m.AdminName ?? matchId : matchId;
                    int cid = leafIndexToCluster.GetValueOrDefault(matchNumericId, -1);
                    // Example: cluster 4 with AdminName "Ann Lee" gives "Cluster 4 - Ann Lee".
                    string matchName = $"Cluster {cid} - {rawName}";
                    if (!entry.MatchNames.Contains(matchName))
                        entry.MatchNames.Add(matchName);
                }

                // Find similar matches (same key, different MatchID)
                if (allAncestorsByKey.TryGetValue(ancestorKey, out var similarList))
                {
                    foreach (var similar in similarList.Where(x => !ReferenceEquals(x, ancestor)))
                    {
                        // Other rows of the same match are skipped, comparing ids without regard
                        // to case.
                        if (!string.Equals(similar.MatchID, matchId, StringComparison.OrdinalIgnoreCase))
                        {
                            // The name uses the current row's raw spelling, so "John O'Brien" and
                            // "JOHN OBRIEN" can both land in one pair's list even though they
                            // share a key.
                            string ancestorName = $"{ancestor.Given} {ancestor.Surname}";
                            var pairId = (matchId, similar.MatchID);
                            // Ordering the pair ordinally turns (B, A) and (A, B) into one key, so
                            // each pair is stored once although it is reached from both rows.
                            var pairKey = string.CompareOrdinal(pairId.matchId, pairId.MatchID) <= 0
                                ? pairId
                                : (similar.MatchID, matchId);

                            if (!overlay.TryGetValue(pairKey, out var list))
                            {
                                list = new List<string>();
                                overlay[pairKey] = list;
                                // Only pairs new to the overlay are queued, so the callback sees
                                // each pair once.
                                pendingCollected?.Add(pairKey);
                            }
                            if (!list.Contains(ancestorName))
                                list.Add(ancestorName);
                        }
                    }
                }

                // Flushing happens only on rows that found an entry, and batchSize must be
                // nonzero. The list handed over is replaced, not cleared, so the receiver may keep
                // it.
                if (pendingCollected != null && processedCount % batchSize == 0 && pendingCollected.Count > 0)
                {
                    onNewOverlayPairs!(pendingCollected);
                    pendingCollected = new List<(string M1, string M2)>();
                }
            }
        }

        // Sends whatever remains after the last full batch.
        if (pendingCollected != null && pendingCollected.Count > 0)
            onNewOverlayPairs!(pendingCollected);

        if (progressCallback != null)
            progressCallback($"Found {overlay.Count} match pairs with shared ancestors");

        return (overlay, compactAncestors);
    }
}
