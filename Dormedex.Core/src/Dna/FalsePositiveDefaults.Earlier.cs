/*
 * Supplies a fixed, read-only list of default false-positive regions, each held as a tuple of
 * chromosome number and start and end base-pair positions.
 */
namespace Dormedex.Core.Dna;

/// <summary>
/// Default false-positive (FP) regions.
/// Each entry: (chromosome, startBp, endBp).
/// </summary>
public static class FalsePositiveDefaults
{
    /// <summary>
    /// Entries are not sorted by chromosome, and one chromosome can have several intervals
    /// (chromosomes 2, 15 and 17 have three each). Finding every region for a chromosome therefore
    /// means checking each entry, not only the first one with that number. In every entry, Start is
    /// below End.
    /// </summary>
    public static readonly IReadOnlyList<(int Chr, double Start, double End)> Regions =
    [
        (3, 89_392_096,  95_019_980),
        (4, 48_694_599,  52_401_027),
        (5, 45_793_062,  50_501_672),
        (6, 58_276_111,  63_405_808),
        (7, 57_399_776,  61_385_229),
        (8, 43_186_096,  48_105_627),
        (10, 38_779_433, 42_104_979),
        (11, 51_382_454, 56_400_162),
        (12, 33_199_289, 36_514_518),
        (13, 13_500_000, 18_400_000),
        (14, 13_600_000, 19_100_000),
        (15, 14_100_000, 18_400_000),
        (16, 34_375_290, 45_007_538),
        (17, 22_066_299, 23_203_917),
        (18, 15_365_878, 17_315_223),
        (19, 24_354_405, 32_455_280),
        (20, 25_678_968, 29_267_954),
        (21,  9_935_312, 13_290_191),
        (22,  9_600_000, 16_300_000),
        (1, 118_434_520, 153_401_108),
        (2,  85_304_243,  99_558_013),
        (2, 132_695_025, 141_442_636),
        (2, 192_352_906, 198_110_229),
        (8,  10_428_647,  13_469_693),
        (9,  38_293_483,  72_605_261),
        (10, 44_555_093,  53_240_188),
        (15, 20_060_673,  25_145_260),
        (15, 27_115_823,  30_295_750),
        (16, 19_393_906,  24_031_556),
        (17, 59_518_083,  64_970_531),
        (17, 77_186_666,  78_417_478),
        (21, 16_344_186,  19_375_168),
        (22, 16_051_881,  25_095_451),
    ];
}
