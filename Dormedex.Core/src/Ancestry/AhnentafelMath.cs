using System.Collections.Generic;

#nullable enable

namespace Dormedex.Core.Ancestry;

/// <summary>
/// Ahnentafel (ancestor-table) sequence math.
/// </summary>
public static class AhnentafelMath
{
    public enum Side
    {
        Unknown  = 0,
        Both     = 1,
        Paternal = 2,
        Maternal = 3,
    }

    /// <summary>
    /// 1-based generation index. Returns 0 for invalid input. Identity person = gen 1.
    /// </summary>
    public static int Generation(long seq)
    {
        if (seq < 1) return 0;
        // Bit-length approach: find how many doublings to reach seq, +1.
        long n = seq;
        int gen = 0;
        // Counts right shifts until one bit remains: seq 5 (binary 101) shifts twice, giving
        // generation 3.
        while (n > 1)
        {
            n >>= 1;
            gen++;
        }
        return gen + 1;
    }

    /// <summary>
    /// 0-based index within the generation. Identity person returns 0.
    /// </summary>
    public static long PositionInGeneration(long seq)
    {
        if (seq < 1) return 0;
        int gen = Generation(seq);
        // Generation g starts at 2^(g-1); seq 5 sits at 5 - 4 = 1.
        long genStart = 1L << (gen - 1);
        return seq - genStart;
    }

    /// <summary>
    /// Father slots are always even and mother slots odd, so the low bit tells them apart.
    /// </summary>
    public static long FatherSeq(long seq) => seq * 2;
    public static long MotherSeq(long seq) => seq * 2 + 1;

    /// <summary>
    /// Truncating child index.
    /// </summary>
    public static long ChildSeq(long seq) => seq / 2;

    /// <summary>
    /// Yields sequences from <paramref name="seq"/> down to the identity person.
    /// </summary>
    public static IEnumerable<long> LineOfAscent(long seq)
    {
        // Yields nothing for seq below 1; seq 13 yields 13, 6, 3, 1.
        long s = seq;
        while (s >= 1)
        {
            yield return s;
            s /= 2;
        }
    }

    /// <summary>
    /// Walks the line until landing on a parent slot (2 or 3) and returns
    /// Both, Paternal, or Maternal. Odd sequences are shifted down to even
    /// before halving.
    /// </summary>
    public static Side SideOf(long seq)
    {
        if (seq <= 0) return Side.Unknown;
        if (seq == 1) return Side.Both;

        long s = seq;
        while (s > 3)
        {
            // Clearing the low bit gives the same result as truncating division alone; 13 becomes
            // 12, then 6, then 3, so Maternal.
            if (s % 2 != 0) s--;
            s /= 2;
        }
        return s == 2 ? Side.Paternal : Side.Maternal;
    }

    /// <summary>
    /// Short display code: "B" / "P" / "M" / "?".
    /// </summary>
    public static string SideCode(long seq) => SideOf(seq) switch
    {
        Side.Both     => "B",
        Side.Paternal => "P",
        Side.Maternal => "M",
        _             => "?",
    };
}
