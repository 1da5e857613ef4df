/*
 * Holds 1-based column positions for the Gedmatch CSV downloads, grouped by the table that uses
 * them. The first group covers person fields shared across downloads. Positions are unique across
 * all groups, and some numbers, such as 30, 35 and 43–46, are not used. A reader that indexes
 * columns from zero must subtract one from each value.
 */
namespace Dormedex.Import.Csv;

/// <summary>
/// 1-based column positions of the fields the importer reads from each Gedmatch "Download ..." CSV.
/// </summary>
public static class CsvField
{
    public const int RelativeKey = 1;
    public const int Seq = 2;
    public const int TreeName = 3;
    public const int BirthYear = 4;
    public const int DeathYear = 5;
    public const int BirthPlace = 6;
    public const int DeathPlace = 7;
    /// <summary>
    /// The given name and surname sit far after the other shared person fields.
    /// </summary>
    public const int GivenName = 51;
    public const int Surname = 52;

    // Match table (DownloadMatchResults)
    public const int MatchKey2 = 8;
    /// <summary>
    /// The match keys are in reverse order: key 2 comes before key 1.
    /// </summary>
    public const int MatchKey1 = 9;

    // Segment table (DownloadSegMatchResults)
    public const int Chromosome = 12;
    public const int StartPoint = 13;
    public const int EndPoint = 14;
    /// <summary>
    /// Within the segment table, cM precedes the SNP count, after the start and end points.
    /// </summary>
    public const int Cms = 15;
    public const int Snps = 16;

    // Triangulation group table
    public const int NumSegments = 60;
    public const int LargestSegmentIcw = 61;

    // DownloadMatchResults columns, 1-based
    public const int PrimaryKey = 26;
    public const int RelativeName = 27;
    public const int ContactName = 28;
    public const int LargestSegment = 29;
    public const int Email = 31;
    public const int Ethnicity = 32;
    public const int Locations = 33;
    public const int FamilyTree = 34;
    public const int ProfileKey = 36;
    public const int MaternalHaplogroup = 37;
    public const int MrcaNote = 38;
    public const int OtherLink = 39;
    public const int PaternalHaplogroup = 40;
    public const int Sex = 41;
    public const int SurnameList = 42;
    public const int Side = 47;
    public const int TotalCms = 48;
    public const int TotalSegments = 49;
}
