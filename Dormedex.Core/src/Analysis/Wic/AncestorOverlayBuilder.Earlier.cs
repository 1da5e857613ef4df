/*
 * Filters ancestor records down to those with a real surname and a match ID found in
 * matchesByIndex, then groups them by a normalized surname|given key. For each kept ancestor it
 * fills one AncestorStatEntry with the cluster numbers, match IDs and "Cluster N - name" labels of
 * its match. Cluster numbers come from clusterAssignments through each match's position in
 * orderedLeaves. It also collects every pair of different match IDs whose ancestors share a name
 * key, together with the ancestor names behind each pair. Pairs seen for the first time are
 * streamed to onNewOverlayPairs in batches.
 */
using System;

using System.Collections.Generic;
using System.Linq;


namespace Dormedex.Core.Analysis.Wic;

/// <summary>
/// Analyzes ancestors and builds overlap pairs and statistics.
/// Pure, I/O-free logic for population and graphic analysis.
/// </summary>
public static class AncestorOverlayBuilder
{

    /// <summary>
    /// Analyzes surname and given name matching among ancestors and builds overlap pairs and stats.
    /// Returns ancestor overlap pairs and an AncestorStats mapping (populated for ancestors in clusters).
    /// </summary>
    public static (
        Dictionary<(string, string), List<string>> ancestorOverlapSurnameGivenPairs,
        Dictionary<CL_Ancestor, AncestorStatEntry> ancestorStats
    )
    Build(
        List<CL_Ancestor> ancestors,
        List<LeafNode> orderedLeaves,
        List<int> clusterAssignments,
        Dictionary<int, ClusterableMatch> matchesByIndex,
        Dictionary<string, CL_Match> rawMatches,
        Action<string>? progressCallback = null,
        Action<List<(string, string)>>? onNewOverlayPairs = null,
        int batchSize = 100
    )
    {
        // Both dictionaries are returned even when there are no ancestors, so callers always get
        // empty collections rather than null.
        var pairs = new Dictionary<(string, string), List<string>>();
        var stats = new Dictionary<CL_Ancestor, AncestorStatEntry>();
        if (ancestors.Count == 0)
            return (pairs, stats);

        // Build mapping: atdna_id -> MatchID
        var atdnaIdToMatchId = new Dictionary<int, string>();
        // The key is the atdna index and the value is the match's TestGuid, which ancestors refer
        // to as MatchID.
        foreach (var kvp in matchesByIndex)
            atdnaIdToMatchId[kvp.Key] = kvp.Value.Match.TestGuid;

        // For each leaf, map atdna_id to (leaf, cluster, matchID)
        var indexToOrderedLeaf = new Dictionary<int, int>();
        var indexToCluster = new Dictionary<int, int>();
        // clusterAssignments is read in parallel with orderedLeaves, so it must have at least as
        // many entries.
        for (int i = 0; i < orderedLeaves.Count; i++)
        {
            indexToOrderedLeaf[orderedLeaves[i].Index] = i;
            indexToCluster[orderedLeaves[i].Index] = clusterAssignments[i];
        }
        // Match IDs are compared case-insensitively, while the "Unknown" surname check is an
        // exact, case-sensitive comparison.
        var validMatchIds = new HashSet<string>(atdnaIdToMatchId.Values, StringComparer.OrdinalIgnoreCase);
        var validAncestors = ancestors.Where(a =>
            !string.IsNullOrEmpty(a.Surname) && a.Surname != "Unknown" &&
            !string.IsNullOrEmpty(a.MatchID) && validMatchIds.Contains(a.MatchID)
        ).ToArray();

        int totalAncestors = validAncestors.Length;
        progressCallback?.Invoke($"Processing {totalAncestors} ancestor records...");

        // Pre-process ancestors for better performance
        // Use Dictionary for group names (returns List<(CL_Ancestor, Entry)> for mutation), avoid LINQ on hot paths
        Dictionary<string, List<(CL_Ancestor, AncestorStatEntry)>> ancestorGroups = new();
        // An ancestor already in its group, compared with ==, is skipped, so each distinct
        // ancestor gets exactly one stats entry.
        foreach (var a in validAncestors)
        {
            string name = GetAncestorNameKey(a);
            bool exists = false;
            if (ancestorGroups.TryGetValue(name, out var groupList))
            {
                foreach (var tup in groupList)
                {
                    if (tup.Item1 == a) { exists = true; break; }
                }
            }
            if (!exists)
            {
                var entry = new AncestorStatEntry();
                stats[a] = entry;
                if (groupList == null)
                {
                    groupList = new List<(CL_Ancestor, AncestorStatEntry)>();
                    ancestorGroups[name] = groupList;
                }
                groupList.Add((a, entry));
            }
        }

        // Group ancestors by name key for cross-match overlap lookup
        var ancestorsByName = new Dictionary<string, List<CL_Ancestor>>();
        // Unlike ancestorGroups, this list keeps repeated ancestors, so a duplicate record is
        // visited again during the overlap scan.
        foreach (var a in validAncestors)
        {
            string name = GetAncestorNameKey(a);
            if (!ancestorsByName.TryGetValue(name, out var nameList))
            {
                nameList = new List<CL_Ancestor>();
                ancestorsByName[name] = nameList;
            }
            nameList.Add(a);
        }
        // Precompute MatchID to atdna index, ignore duplicates, with ordinal insensitive key
        // No LINQ, just direct dictionary fill
        var matchIdToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When several indices map to the same match ID, ignoring case, the first one enumerated
        // wins.
        foreach (var kvp in atdnaIdToMatchId)
        {
            if (!matchIdToIndex.ContainsKey(kvp.Value))
                matchIdToIndex[kvp.Value] = kvp.Key;
        }
        int processedAncestors = 0;

        var newPairs = onNewOverlayPairs != null ? new List<(string, string)>() : null;

        foreach (var ancestor in validAncestors)
        {
            processedAncestors++;
            // Progress is reported every 100 ancestors regardless of batchSize.
            if ((processedAncestors % 100) == 0 && progressCallback != null)
                progressCallback($"Processing ancestors: {processedAncestors}/{totalAncestors}");

            // Get current match id, group name, and stats entry
            string matchId = ancestor.MatchID;
            string groupName = GetAncestorNameKey(ancestor);
            AncestorStatEntry? statEntry = null;
            if (ancestorGroups.TryGetValue(groupName, out var rowsForKey))
            {
                foreach (var tup in rowsForKey)
                {
                    if (tup.Item1 == ancestor) { statEntry = tup.Item2; break; }
                }
            }
            // Every valid ancestor was registered in ancestorGroups above, so a missing entry only
            // skips that ancestor.
            if (statEntry == null) continue; // should not happen

            if (matchIdToIndex.TryGetValue(matchId, out int matchIndex))
            {
                // Update stats
                if (indexToCluster.TryGetValue(matchIndex, out int clusterNum))
                {
                    string clusterStr = clusterNum.ToString();
                    if (!statEntry.ClusterNumbers.Contains(clusterStr))
                        statEntry.ClusterNumbers.Add(clusterStr);
                }
                if (!statEntry.MatchIDs.Contains(matchId))
                    statEntry.MatchIDs.Add(matchId);
                // When there is no raw match or it has no AdminName, the match ID itself is used
                // in the label.
                string? adminName = rawMatches.TryGetValue(matchId, out var matchObj) ? matchObj.AdminName : null;
                string matchName = adminName ?? matchId;
                // A match whose index is absent from orderedLeaves gets cluster -1, so for an
                // admin name "Ann" the label is "Cluster -1 - Ann".
                string clusterName = $"Cluster {indexToCluster.GetValueOrDefault(matchIndex, -1)} - {matchName}";
                if (!statEntry.MatchNames.Contains(clusterName))
                    statEntry.MatchNames.Add(clusterName);
            }

            // Cross-match overlap logic
            // Find all ancestors with same surname and given name (other than this one)
            if (ancestorsByName.TryGetValue(groupName, out var relatedAncestors))
            {
                foreach (var other in relatedAncestors)
                {
                    // Pairs must link two different matches, so the ancestor itself and any
                    // ancestor on the same match, compared case-insensitively, are skipped.
                    if (other == ancestor) continue;
                    if (string.Equals(other.MatchID, matchId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Build overlap pair key
                    string ancestorName = ancestor.Given + " " + ancestor.Surname;
                    string pairA = matchId;
                    string pairB = other.MatchID;
                    // Ordering the two IDs ordinally makes (A,B) and (B,A) share one key: "b1" and
                    // "a2" become ("a2","b1").
                    var sortedPair = string.CompareOrdinal(pairA, pairB) <= 0
                        ? (pairA, pairB)
                        : (pairB, pairA);
                    if (!pairs.TryGetValue(sortedPair, out var namesList))
                    {
                        namesList = new List<string>();
                        pairs[sortedPair] = namesList;
                        // A pair is reported only when it is first created, and later ancestors
                        // just add names to it.
                        newPairs?.Add((sortedPair.Item1, sortedPair.Item2));
                    }
                    if (!namesList.Contains(ancestorName))
                        namesList.Add(ancestorName);
                }
            }
            // Progressive batch flush
            if (newPairs != null)
            {
                // Only every batchSize ancestors
                if ((processedAncestors % batchSize) == 0 && newPairs.Count > 0)
                {
                    // Flushes happen when the processed count is a multiple of batchSize, so
                    // batchSize must be non-zero because modulo by zero throws.
                    onNewOverlayPairs?.Invoke(newPairs);
                    // A fresh list is created instead of clearing, because the callback received
                    // the old list's reference.
                    newPairs = new List<(string, string)>();
                }
            }
        }

        // Final flush
        if (newPairs != null && newPairs.Count > 0)
            onNewOverlayPairs?.Invoke(newPairs);

        progressCallback?.Invoke($"Found {pairs.Count} match pairs with shared ancestors");

        return (pairs, stats);
    }

    internal static string GetAncestorNameKey(CL_Ancestor a)
    {
        // Apostrophes are removed from the surname and periods from the given name before
        // upper-casing, so "O'Brien" and "J." give "OBRIEN|J". A null part leaves its side of the
        // bar empty.
        return a.Surname?.Replace("'", "").ToUpper() + "|" + a.Given?.Replace(".", "").ToUpper();
    }
}
