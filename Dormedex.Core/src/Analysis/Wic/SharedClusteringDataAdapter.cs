/*
 * Converts a match dictionary and ICW records into ClusterableMatch objects on a thread-pool task.
 * Each match's index is its rank by descending SharedCM. Each match's ICW partners are stored as a
 * set of those indices. Positive ICW shared cM is kept in a side dictionary keyed by the ordered
 * pair (source index, target index), and that dictionary is returned with the list. Progress is
 * reported and cancellation checked about every 100 items.
 */
namespace Dormedex.Core.Analysis.Wic;

using DormedexMatch = Dormedex.Core.Analysis.Wic.Match;

public class SharedClusteringDataAdapter
{
    /// <summary>
    /// Converts old-style match dictionary and ICW data to the new clustering format.
    /// </summary>
    public async Task<(List<ClusterableMatch> Matches, Dictionary<(int, int), float> IcwSharedCm)> ConvertToClusterableMatches(
        Dictionary<string, CL_Match> matches,
        List<CL_ICW> icwData,
        Action<string>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Inside the task, ThrowIfCancellationRequested ends the work with an
        // OperationCanceledException.
        return await Task.Run(() =>
        {
            progressCallback?.Invoke("Converting match data...");

            // Sort by descending shared centimorgans (highest first)
            var sortedMatches = matches.Values.OrderByDescending(m => m.SharedCM).ToList();
            var matchIdToIndex = new Dictionary<string, int>();
            for (int i = 0; i < sortedMatches.Count; i++)
            {
                // A null ID maps to the empty string. If an ID appears twice, the later, lower-cM
                // position overwrites the earlier one.
                matchIdToIndex[sortedMatches[i].MatchID ?? string.Empty] = i;
            }

            // Build index range mapping: for each match ID, which sorted indices are in its ICW set
            var matchIdToIcwIndices = new Dictionary<string, HashSet<int>>();
            var icwSharedCm = new Dictionary<(int, int), float>();

            int count = 0;
            foreach (var icw in icwData)
            {
                string matchId = icw.MatchID ?? string.Empty;
                string icwMatchId = icw.ICWID ?? string.Empty;

                if (!matchIdToIcwIndices.ContainsKey(matchId))
                {
                    // The set exists even when no target resolves, so a known match with only
                    // unknown partners gets an empty set.
                    matchIdToIcwIndices[matchId] = [];
                }

                if (matchIdToIndex.TryGetValue(matchId, out int srcIdx) &&
                    matchIdToIndex.TryGetValue(icwMatchId, out int tgtIdx))
                {
                    matchIdToIcwIndices[matchId].Add(tgtIdx);
                    if (icw.ICWSharedCM > 0)
                    {
                        // The key is ordered, so (3, 7) and (7, 3) are separate entries. Zero or
                        // negative values are not stored.
                        icwSharedCm[(srcIdx, tgtIdx)] = (float)icw.ICWSharedCM;
                    }
                }
                else if (matchIdToIndex.TryGetValue(icwMatchId, out tgtIdx))
                {
                    matchIdToIcwIndices[matchId].Add(tgtIdx);
                }

                // The check runs on every 100th record, not on each one.
                if (++count % 100 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            progressCallback?.Invoke($"Converting {sortedMatches.Count} matches...");

            var clusterableMatches = new List<ClusterableMatch>();
            for (int i = 0; i < sortedMatches.Count; i++)
            {
                var match = sortedMatches[i];
                string matchId = match.MatchID ?? string.Empty;

                // The set is copied so that each ClusterableMatch owns its own set.
                var icwIndices = matchIdToIcwIndices.TryGetValue(matchId, out var indices)
                    ? new HashSet<int>(indices)
                    : new HashSet<int>();

                var dormedexMatch = new DormedexMatch
                {
                    TestGuid = matchId,
                    Name = match.Name ?? string.Empty,
                    SharedCentimorgans = (double)match.SharedCM,
                    TreeUrl = match.TreeURL ?? string.Empty,
                    MatchUrl = match.MatchURL ?? string.Empty,
                    Note = match.Notes ?? string.Empty,
                    SharedSegments = match.SharedSegments,
                    LongestBlock = (double)match.LongestBlock,
                    TreeSize = match.TreeSize,
                    TreePrivate = string.Equals(match.TreePrivate, "True", StringComparison.OrdinalIgnoreCase),
                    Starred = string.Equals(match.Starred, "True", StringComparison.OrdinalIgnoreCase),
                    HasHint = string.Equals(match.HasHint, "True", StringComparison.OrdinalIgnoreCase),
                    Paternal = match.Paternal,
                    Maternal = match.Maternal
                };

                // i is the descending-cM rank, the same index used in the keys of icwSharedCm.
                clusterableMatches.Add(new ClusterableMatch(i, dormedexMatch, icwIndices));

                // The first report comes at i = 100, so a list of 100 or fewer matches gets only
                // the start and end messages.
                if (i % 100 == 0 && i > 0)
                {
                    progressCallback?.Invoke($"Converted {i}/{sortedMatches.Count} matches");
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            progressCallback?.Invoke($"Conversion complete: {clusterableMatches.Count} matches ready for clustering");
            return (clusterableMatches, icwSharedCm);
        }, cancellationToken);
    }
}
