/*
 * Declares the four built-in CSV templates, one each for relatives, segments, ICWs and trees. Each
 * pairs a display name and import kind with a map from column names to positions. Every key is the
 * nameof a CsvField member and every value is that member's constant, so a rename or a moved
 * position in CsvField carries into these maps without edits here.
 */
namespace Dormedex.Import.Csv;

/// <summary>The Gedmatch "Download ..." layouts, one per <see cref="CsvImportKind"/>, at the
/// <see cref="CsvField"/> positions.</summary>
public static class BuiltInTemplates
{
    /// <summary>
    /// The list is built once, when the class is first used, and every caller shares it. MatchKey2
    /// and Cms appear in both the segment and ICW layouts, so those field names read the same
    /// positions in either file. Relatives are keyed by PrimaryKey and tree rows by RelativeKey.
    /// </summary>
    public static IReadOnlyList<CsvTemplate> All { get; } =
    [
        new("Download Match Results", CsvImportKind.Relatives, true, new Dictionary<string, int>
        {
            [nameof(CsvField.PrimaryKey)] = CsvField.PrimaryKey,
            [nameof(CsvField.RelativeName)] = CsvField.RelativeName,
            [nameof(CsvField.LargestSegment)] = CsvField.LargestSegment,
            [nameof(CsvField.Email)] = CsvField.Email,
            [nameof(CsvField.MaternalHaplogroup)] = CsvField.MaternalHaplogroup,
            [nameof(CsvField.PaternalHaplogroup)] = CsvField.PaternalHaplogroup,
            [nameof(CsvField.Sex)] = CsvField.Sex,
            [nameof(CsvField.SurnameList)] = CsvField.SurnameList,
            [nameof(CsvField.TotalCms)] = CsvField.TotalCms,
            [nameof(CsvField.TotalSegments)] = CsvField.TotalSegments,
        }),
        new("Download Segment Match Results", CsvImportKind.Segments, true, new Dictionary<string, int>
        {
            [nameof(CsvField.MatchKey2)] = CsvField.MatchKey2,
            [nameof(CsvField.Chromosome)] = CsvField.Chromosome,
            [nameof(CsvField.StartPoint)] = CsvField.StartPoint,
            [nameof(CsvField.EndPoint)] = CsvField.EndPoint,
            [nameof(CsvField.Cms)] = CsvField.Cms,
            [nameof(CsvField.Snps)] = CsvField.Snps,
        }),
        new("Download ICW Results", CsvImportKind.Icws, true, new Dictionary<string, int>
        {
            [nameof(CsvField.MatchKey1)] = CsvField.MatchKey1,
            [nameof(CsvField.MatchKey2)] = CsvField.MatchKey2,
            [nameof(CsvField.Cms)] = CsvField.Cms,
            [nameof(CsvField.NumSegments)] = CsvField.NumSegments,
        }),
        new("Download Trees", CsvImportKind.Trees, true, new Dictionary<string, int>
        {
            [nameof(CsvField.RelativeKey)] = CsvField.RelativeKey,
            [nameof(CsvField.Seq)] = CsvField.Seq,
            [nameof(CsvField.TreeName)] = CsvField.TreeName,
            [nameof(CsvField.BirthYear)] = CsvField.BirthYear,
            [nameof(CsvField.DeathYear)] = CsvField.DeathYear,
            [nameof(CsvField.BirthPlace)] = CsvField.BirthPlace,
            [nameof(CsvField.DeathPlace)] = CsvField.DeathPlace,
            [nameof(CsvField.GivenName)] = CsvField.GivenName,
            [nameof(CsvField.Surname)] = CsvField.Surname,
        }),
    ];
}
