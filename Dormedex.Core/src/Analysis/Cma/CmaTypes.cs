namespace Dormedex.Core.Analysis.Cma;

/// <summary>One segment of one match, with the match's total shared cM for the filter.</summary>
public sealed record CmaSegment(string MatchId, string Name, double TotalCm, int Chromosome, double Start, double End, double Cm, long Snps);

/// <summary>An in-common-with link between two matches (either order).</summary>
public sealed record CmaIcwPair(string MatchIdA, string MatchIdB);

/// <summary>Filter bounds for a CMA run: inclusive total-cM and SNP limits, optionally one chromosome.</summary>
public sealed record CmaOptions(double MinCm, double MaxCm, int MinSnps, int? Chromosome = null);
