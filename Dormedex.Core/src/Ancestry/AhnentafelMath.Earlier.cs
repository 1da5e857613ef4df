using System.Collections.Generic;

namespace Dormedex.Core.Ancestry;

/// <summary>
/// Pure math on 1-based Ahnentafel numbering. Father of n is 2n; mother of n is 2n+1;
/// generation of n is floor(log2(n))+1; position within generation is n - 2^(g-1).
/// </summary>
public static class AhnentafelMath
{
    public enum Side { Unknown, Both, Paternal, Maternal }

    public static int Generation(long seq)
    {
        if (seq < 1) return 0;
        long n = seq;
        // Dropping the low bit of an odd number leaves floor(log2) unchanged, so a mother shares
        // her father's generation. For example, 13 becomes 12, then 6, 3 and 1, giving g=3 and
        // generation 4.
        if (n % 2 != 0) n -= 1;
        int g = 0;
        while (n > 1) { n /= 2; g++; }
        return g + 1;
    }

    public static long PositionInGeneration(long seq)
    {
        if (seq < 1) return 0;
        int g = Generation(seq);
        // With seq=13 and g=4 the base is 8, so the position is 5, counted from 0.
        long baseInG = 1L << (g - 1);
        return seq - baseInG;
    }

    /// <summary>
    /// These stay in range only for seq up to long.MaxValue/2. Past that the product wraps in an
    /// unchecked context.
    /// </summary>
    public static long FatherSeq(long seq) => seq * 2;
    public static long MotherSeq(long seq) => seq * 2 + 1;
    /// <summary>
    /// For the root this gives 0, which is not a valid number.
    /// </summary>
    public static long ChildSeq(long seq) => seq / 2;

    /// <summary>Generator that walks ancestors up the direct line: seq, Child(seq), ..., 1.</summary>
    public static IEnumerable<long> LineOfAscent(long seq)
    {
        // For seq below 1 this yields nothing.
        for (long n = seq; n >= 1; n /= 2) yield return n;
    }

    /// <summary>
    /// Which side of the pedigree does this seq live on? Walk the direct line down toward
    /// the root until it reaches one of the root's parents (seq 2 or 3): 2 means paternal,
    /// 3 means maternal. The root (seq=1) is both; non-positive numbers are unknown.
    /// </summary>
    public static Side SideOf(long seq)
    {
        if (seq <= 0) return Side.Unknown;
        if (seq == 1) return Side.Both;
        long n = seq;
        // Walk down until we reach one of the root's parents (2 or 3).
        while (n > 3)
        {
            // Subtracting 1 and halving equals integer halving, so 13 steps to 6 and then to 3,
            // which is maternal.
            if (n % 2 != 0) n -= 1;
            n /= 2;
        }
        return n == 2 ? Side.Paternal : Side.Maternal;
    }

    public static string SideCode(long seq) => SideOf(seq) switch
    {
        Side.Both      => "B",
        Side.Paternal  => "P",
        Side.Maternal  => "M",
        _              => "?",
    };
}
