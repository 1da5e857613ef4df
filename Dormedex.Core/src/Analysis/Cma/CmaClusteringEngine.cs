using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormedex.Core.Analysis.Cma;

/// <summary>
/// Cluster Matrix Analysis engine — a faithful port of the CMA/CM_Engine of DMA_PLUS v4.0.8.
/// </summary>
/// <remarks>
/// <para>For each chromosome, the matches' segments (those above the size thresholds) are ordered by position
/// (start, then end) and laid out as a square matrix (<c>CmaMatrix[i,j]</c> = 1 if matches <c>i</c> and <c>j</c>
/// are linked with a matching edge — the same person, or an inferred common-match edge). Clusters are then found
/// with a <b>most-frequent-filling</b> rule: the cluster with the most rows gets the smallest number, and so on.
/// Each step builds, over the still-unclustered rows, the set of all rows between the topmost and bottommost
/// unclustered row; the largest contiguous run in which a row reaches at least half the run length is taken, the
/// rows are cleared to their number, every row IS STILL then checked in the freshly filled response matrix and
/// rows linked with fewer than half the run length are set to zero.</para>
/// </remarks>
public static class CmaClusteringEngine
{
    /// <summary>ICW pair keys (both orders) from the DMA_DATA/ICW engine.</summary>
    public static HashSet<string> BuildIcwKeys(IEnumerable<CmaIcwPair> pairs)
    {
        // Ordinal comparison, so keys match only when the two ids agree character for character.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in pairs)
        {
            // Both orders are stored so a lookup of "B|A" or "A|B" finds the pair without
            // normalising the order.
            keys.Add(p.MatchIdA + "|" + p.MatchIdB);
            keys.Add(p.MatchIdB + "|" + p.MatchIdA);
        }
        return keys;
    }

    /// <param name="rowsOnChromosome">Final segments on one chromosome (already size-filtered and FP-masked).</param>
    public static CmaChromosomeResult ClusterChromosome(int chromosome,
        IReadOnlyList<CmaSegment> rowsOnChromosome,
        IReadOnlySet<string> icwKeys)
    {
        // Step 1 — order the segments, as the procedure holding them does.
        var rows = rowsOnChromosome.OrderBy(x => x.Start).ThenBy(x => x.End).ToList();
        // With no segments, n is 0, both matrices are 0×0 and the loop below ends at once with no
        // clusters.
        int n = rows.Count;

        // Step 2 — the square matrix of "these two matches should be clustered".
        var chromo = new int[n, n];
        for (int i = 0; i < n; i++)
        {
            string idA = rows[i].MatchId;
            for (int j = 0; j < n; j++)
            {
                string idB = rows[j].MatchId;
                // The diagonal is always 1, since a row matches its own id; rows of the same match
                // on other segments are linked too.
                chromo[i, j] = (idB == idA) || icwKeys.Contains(idB + "|" + idA) ? 1 : 0;
            }
        }

        // Step 3 — most-frequent-filling.
        var cluster = new int[n, n];
        var clusteredRows = new HashSet<int>();
        int nextClusterNo = 1;

        while (true)
        {
            // central-row estimation: searched-set size / width
            int bestSize = 0, bestBegin = 0, bestEnd = 0;

            for (int i = 0; i < n; i++)
            {
                if (clusteredRows.Contains(i)) continue;

                int currentSearchedSetSize = 0;
                int currentBegin = 0, currentEnd = 0;

                // try every bottom row k, from the last row upwards, against the top row i
                for (int k = n - 1; k > i; k--)
                {
                    // Once a bottom row k has qualified for this top row, the rest are skipped, so
                    // the farthest qualifying k wins.
                    if (currentSearchedSetSize != 0) continue;

                    bool hasClustered = false;
                    // The inner loop tests only row k, not x, so it flags k being clustered,
                    // whatever the rows in between are.
                    for (int x = i; x < k; x++)
                        if (clusteredRows.Contains(k)) { hasClustered = true; break; }
                    if (hasClustered) continue;

                    // Half the gap, not half the run: rows 3 to 9 give half = 3.0, and each edge
                    // row needs 4 links in the run, counting itself.
                    double half = (k - i) / 2.0;
                    int horizontalUnits = 0, verticalUnits = 0;
                    for (int x = i; x <= k; x++)
                    {
                        if (chromo[i, x] > 0) horizontalUnits++;
                        if (chromo[k, x] > 0) verticalUnits++;
                    }

                    // The minus one leaves out the row's link to itself, which the diagonal always
                    // adds.
                    if (horizontalUnits - 1 >= half && verticalUnits - 1 >= half)
                    {
                        currentSearchedSetSize = k - i + 1;
                        currentBegin = i;
                        currentEnd = k;
                    }
                }

                // Strictly greater, so when two runs tie in width the one with the smaller top row
                // stays.
                if (currentSearchedSetSize > 0 && currentEnd - currentBegin > bestEnd - bestBegin)
                {
                    bestSize = currentSearchedSetSize;
                    bestBegin = currentBegin;
                    bestEnd = currentEnd;
                }
            }

            // No unclustered top row has a qualifying run left, so the filling stops; every pass
            // either breaks here or clusters at least two rows, so the loop ends.
            if (bestSize == 0) break;

            // clear every row between best begin and end from wherever it is — the largest cluster wins
            for (int i = bestBegin; i <= bestEnd; i++)
            {
                // Rows already inside the run are taken again and their cells overwritten with the
                // new number.
                clusteredRows.Add(i);
                for (int j = bestBegin; j <= bestEnd; j++) cluster[i, j] = nextClusterNo;
            }

            // every row IS STILL: fewer than half the cluster width links → off the cluster
            for (int i = bestBegin; i <= bestEnd; i++)
            {
                // Here half is of the run length: bestSize 7 gives 3.5, so a row needs 4 links,
                // its self-link included.
                double half = bestSize / 2.0;
                int units = 0;
                for (int j = bestBegin; j <= bestEnd; j++) units += chromo[i, j];
                if (units < half)
                {
                    for (int j = bestBegin; j <= bestEnd; j++)
                    {
                        cluster[i, j] = 0;
                        // Clearing the column as well as the row sets the diagonal cell to 0, so
                        // ClusterOf reports the row as unclustered.
                        cluster[j, i] = 0;
                    }
                }
            }

            // Numbers go up by one per pass even when the check above removes every row, so gaps
            // can appear in the numbers.
            nextClusterNo++;
        }

        return new CmaChromosomeResult
        {
            Chromosome = chromosome,
            Rows = rows,
            ChromoMatrix = chromo,
            ClusterMatrix = cluster,
        };
    }
}

public sealed class CmaChromosomeResult
{
    public required int Chromosome { get; init; }
    public required IReadOnlyList<CmaSegment> Rows { get; init; }
    /// <summary>The row-link matrix (CMA's CHROMO(,)) — 1 where two matches should be clustered.</summary>
    public required int[,] ChromoMatrix { get; init; }
    /// <summary>The response matrix (CMA's CMA(,)) — [i,i] is row i's Cluster Number (0 if unclustered).</summary>
    public required int[,] ClusterMatrix { get; init; }

    /// <summary>The Cluster Number of row <paramref name="row"/> (0 if unclustered).</summary>
    public int ClusterOf(int row) => ClusterMatrix[row, row];

    /// <summary>Number of distinct clusters found on this chromosome.</summary>
    public int ClusterCount
    {
        get
        {
            var seen = new HashSet<int>();
            for (int i = 0; i < Rows.Count; i++)
            {
                // Only the diagonal is read; rows dropped by the check give 0 and are not counted.
                int c = ClusterMatrix[i, i];
                if (c > 0) seen.Add(c);
            }
            return seen.Count;
        }
    }
}

public sealed class CmaResult
{
    public required IReadOnlyList<CmaChromosomeResult> Chromosomes { get; init; }
    public int TotalRows => Chromosomes.Sum(c => c.Rows.Count);
    public int TotalClusters => Chromosomes.Sum(c => c.ClusterCount);
}
