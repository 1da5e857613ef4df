namespace Dormedex.Core.Dna;

/// <summary>
/// Human chromosome reference lengths (GRCh37/hg19, bp) and shared display ordering.
/// </summary>
public static class Chromosome
{
    /// <summary>Reference lengths keyed by normalised chromosome number (1–22, 23 = X).</summary>
    public static readonly IReadOnlyDictionary<int, long> LengthsBp = new Dictionary<int, long>
    {
        [1] = 249250621L,  [2] = 243199373L,  [3] = 198022430L,  [4] = 191154276L,
        [5] = 180915260L,  [6] = 171115067L,  [7] = 159138663L,  [8] = 146364022L,
        [9] = 141213431L,  [10] = 135534747L, [11] = 135006516L, [12] = 133851895L,
        [13] = 115169878L, [14] = 107349540L, [15] = 102531392L, [16] = 90354753L,
        [17] = 81195210L,  [18] = 78077248L,  [19] = 59128983L,  [20] = 63025520L,
        [21] = 48129895L,  [22] = 51304566L,  [23] = 155270560L
    };

    /// <summary>Display order: numeric chromosomes 1–22 followed by X.</summary>
    public static readonly IReadOnlyList<int> DisplayOrder =
        Enumerable.Range(1, 22).Concat(new[] { 23 }).ToList();

    /// <summary>True when the chromosome number is a real reference chromosome.</summary>
    public static bool IsReal(int chr) => LengthsBp.ContainsKey(chr);

    /// <summary>Reference length in base pairs; 0 for an unknown chromosome.</summary>
    public static long LengthBp(int chr) => LengthsBp.TryGetValue(chr, out var n) ? n : 0L;

    /// <summary>Short display label (23 renders as X).</summary>
    public static string Label(int chr) => chr == 23 ? "X" : chr.ToString();
}
