/*
 * Gives the vendor match-file sources fixed numeric codes and maps a code to a segment-detail flag
 * and a display label.
 */
namespace Dormedex.Core.Import;

/// <summary>
/// The source codes of the vendor match files.
/// </summary>
public static class VendorSource
{
    /// <summary>
    /// HasSegments returns true for every code except Ancestry (5) and Genomelink (7), including
    /// Combined and unknown codes.
    /// </summary>
    public const int Combined = 0;
    public const int TwentyThreeAndMe = 1;
    public const int Ftdna = 2;
    public const int GedMatch = 3;
    public const int CoA = 4;
    public const int Ancestry = 5;
    public const int MyHeritage = 6;
    public const int Genomelink = 7;
    public const int LivingDna = 8;

    /// <summary>Ancestry and Genomelink files don't carry segment detail.</summary>
    public static bool HasSegments(int sourceCode) =>
        sourceCode != Ancestry && sourceCode != Genomelink;

    /// <summary>
    /// Unknown codes fall through to a generic label: 12 gives "Source 12".
    /// </summary>
    public static string DisplayName(int sourceCode) => sourceCode switch
    {
        Combined => "Combined",
        TwentyThreeAndMe => "23andMe",
        Ftdna => "FTDNA",
        GedMatch => "GEDmatch",
        CoA => "CoA",
        Ancestry => "Ancestry",
        MyHeritage => "MyHeritage",
        Genomelink => "Genomelink",
        LivingDna => "LivingDNA",
        _ => $"Source {sourceCode}"
    };
}
