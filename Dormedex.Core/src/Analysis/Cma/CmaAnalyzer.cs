/*
 * Keeps segments within the option bounds, groups them by chromosome, clusters each group against
 * one shared set of ICW keys, and returns the per-chromosome results.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace Dormedex.Core.Analysis.Cma;

/// <summary>
/// Public entry point for Chromosome Mapping Analysis. Mirrors <see cref="Dormedex.Core.Analysis.Wic.WicPipeline"/>.
/// </summary>
public static class CmaAnalyzer
{
    public static CmaResult Analyze(IReadOnlyList<CmaSegment> segments, IEnumerable<CmaIcwPair> icw, CmaOptions options)
    {
        // Built once and passed to each chromosome's clustering call.
        var icwKeys = CmaClusteringEngine.BuildIcwKeys(icw);
        // All bounds are inclusive, and a null Chromosome option keeps every chromosome.
        var filtered = segments.Where(s =>
            s.TotalCm >= options.MinCm &&
            s.TotalCm <= options.MaxCm &&
            s.Snps >= options.MinSnps &&
            (options.Chromosome == null || s.Chromosome == options.Chromosome.Value));

        var chromosomes = new List<CmaChromosomeResult>();
        foreach (var grp in filtered.GroupBy(s => s.Chromosome))
        {
            var segs = grp.ToList();
            if (segs.Count == 0) continue;
            chromosomes.Add(CmaClusteringEngine.ClusterChromosome(grp.Key, segs, icwKeys));
        }
        // Chromosomes with the most rows come first, and ties go to the lower chromosome.
        return new CmaResult
        {
            Chromosomes = chromosomes.OrderByDescending(c => c.Rows.Count).ThenBy(c => c.Chromosome).ToList()
        };
    }
}
