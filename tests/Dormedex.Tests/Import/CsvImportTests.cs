/*
 * Writes CSV files shaped by an import template and runs the CSV importer over them into a profile
 * whose kit person already exists. Csv puts each named field at the column the template maps it
 * to, so the same row dictionaries can drive any built-in template. The first test imports
 * relatives first, then segments, ICWs and tree rows that refer back to those relatives by key.
 * The second test builds a user template from its text form and imports a headerless file with it.
 * It also checks that a segments file too short for a required column is refused with an
 * InvalidDataException.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Import;
using Dormedex.Import.Csv;

namespace Dormedex.Tests.Import;

public class CsvImportTests
{
    /// <summary>
    /// Single throws unless exactly one built-in template has the kind.
    /// </summary>
    private static CsvTemplate BuiltIn(CsvImportKind kind) => BuiltInTemplates.All.Single(x => x.Kind == kind);

    /// <summary>A CSV of the template's width: a header row, then each row's fields by CsvField name.</summary>
    private static string Csv(TestDb t, CsvTemplate template, params Dictionary<string, string>[] rows)
    {
        // Column numbers are 1-based, so the highest mapped column is the row width.
        var width = template.Columns.Values.Max();
        string Line(Func<int, string> cell) => string.Join(",", Enumerable.Range(1, width).Select(cell));
        // Each column takes the value of the field mapped to it, or an empty cell. A field name
        // the template does not map throws in the Columns lookup. For a template mapping
        // PrimaryKey to 1 and RelativeName to 2, the B2 row starts 'B2,Ben Two' and leaves every
        // other cell empty.
        var lines = rows.Select(r => Line(col => r.FirstOrDefault(f => template.Columns[f.Key] == col).Value ?? ""));
        // The file is named after the kind, so each kind imported in one test writes its own file.
        var path = Path.Combine(Path.GetDirectoryName(t.Db.FilePath)!, template.Kind + ".csv");
        // Header cells read h1, h2 and so on, and are written only when the template expects a
        // header row.
        File.WriteAllLines(path, template.HasHeaderRow ? lines.Prepend(Line(col => "h" + col)) : lines);
        return path;
    }

    /// <summary>
    /// Unlike the client tests, the kit person is created first and the profile points at it, since
    /// the CSV importer takes both ids.
    /// </summary>
    private static async Task<(long Profile, long Kit)> ProfileAsync(TestDb t)
    {
        var kit = await t.Db.WriteAsync(c => c.ExecuteScalarAsync<long>("INSERT INTO Relatives (RelativeName) VALUES ('Ann'); SELECT last_insert_rowid()"));
        var profile = await t.Db.WriteAsync(c => c.ExecuteScalarAsync<long>("INSERT INTO Profiles (Name, RelativeId) VALUES ('Ann', @kit); SELECT last_insert_rowid()", new { kit }));
        return (profile, kit);
    }

    [Fact]
    public async Task Each_built_in_kind_writes_its_rows()
    {
        await using var t = await TestDb.CreateAsync();
        var (profile, kit) = await ProfileAsync(t);
        // Every kind is imported as source 3 with the built-in template for that kind.
        Task<ImportTally> Import(CsvImportKind kind, params Dictionary<string, string>[] rows) =>
            new CsvImporter().ImportAsync(t.Db, profile, kit, 3, BuiltIn(kind), Csv(t, BuiltIn(kind), rows), new ImportOptions());

        var people = await Import(CsvImportKind.Relatives,
            new() { ["PrimaryKey"] = "B1", ["RelativeName"] = "Bea One", ["Sex"] = "F", ["TotalCms"] = "50.5", ["LargestSegment"] = "20", ["TotalSegments"] = "3" },
            new() { ["PrimaryKey"] = "B2", ["RelativeName"] = "Ben Two" });
        // Chromosome 'X' is expected to be stored as 23. The B9 row refers to a key never imported
        // as a match.
        var segments = await Import(CsvImportKind.Segments,
            new() { ["MatchKey2"] = "B1", ["Chromosome"] = "X", ["StartPoint"] = "100", ["EndPoint"] = "900", ["Cms"] = "12", ["Snps"] = "700" },
            new() { ["MatchKey2"] = "B9", ["Chromosome"] = "1", ["StartPoint"] = "1", ["EndPoint"] = "2", ["Cms"] = "12" });
        var icws = await Import(CsvImportKind.Icws, [new() { ["MatchKey1"] = "B1", ["MatchKey2"] = "B2", ["Cms"] = "9", ["NumSegments"] = "2" }]);
        // The second tree row has no TreeName, so its name is built from GivenName and Surname.
        // Its surname o'ne is expected to standardise to One.
        var tree = await Import(CsvImportKind.Trees,
            new() { ["RelativeKey"] = "B1", ["Seq"] = "1", ["TreeName"] = "Bea One", ["Surname"] = "One" },
            new() { ["RelativeKey"] = "B1", ["Seq"] = "2", ["GivenName"] = "Carl", ["Surname"] = "o'ne", ["BirthYear"] = "1901", ["BirthPlace"] = "Oslo" });

        Assert.Equal(("GEDmatch", 2, 2), (people.Source, people.PeopleCreated, people.MatchesLinked));
        // B9 was never imported as a match, so its segment has no one to hang off.
        Assert.Equal((1, 1), (segments.Segments, segments.Skipped));
        Assert.Equal(1, icws.Icws);
        // The tree import counts its two rows as linked.
        Assert.Equal(2, tree.MatchesLinked);

        var bea = await t.Db.ReadAsync(c => c.QuerySingleAsync(
            "SELECT r.Id, r.Sex, p.DNAShared, p.Segments FROM Relatives r JOIN MatchKeys k ON k.RelativeId = r.Id AND k.MatchKey = 'B1' AND k.MatchSource = 3 " +
            "JOIN ProfileToRelative p ON p.RelativeId = r.Id AND p.ProfileId = @profile", new { profile }));
        long beaId = bea.Id;
        // TotalCms 50.5 lands in DNAShared and TotalSegments 3 in Segments.
        Assert.Equal(("F", 50.5, 3L), ((string)bea.Sex, (double)bea.DNAShared, (long)bea.Segments));
        Assert.Equal((kit, 23L, 12.0), await t.Db.ReadAsync(c => c.QuerySingleAsync<(long, long, double)>(
            "SELECT RelativeId1, Chr, cMs FROM Matches WHERE RelativeId2 = @beaId", new { beaId })));
        Assert.Equal((9.0, 2L), await t.Db.ReadAsync(c => c.QuerySingleAsync<(double, long)>(
            "SELECT cMs, NumSegments FROM ICWs WHERE RelativeId1 = @beaId", new { beaId })));
        // Seq 1 has no sex given. Seq 2, an even Ahnentafel number, is expected as M.
        var rows = (await t.Db.ReadAsync(c => c.QueryAsync<(long, string, string, string, long?, string?)>(
            "SELECT Seq, Name, StdSurname, Sex, BirthYear, BirthPlace FROM Ahnentafels WHERE RelativeId = @beaId ORDER BY Seq", new { beaId }))).ToList();
        Assert.Equal([(1L, "Bea One", "One", (string)null!, null, null), (2L, "Carl o'ne", "One", "M", 1901L, "Oslo")], rows);
    }

    [Fact]
    public async Task A_user_template_maps_its_own_columns_and_a_missing_required_column_is_refused()
    {
        await using var t = await TestDb.CreateAsync();
        var (profile, kit) = await ProfileAsync(t);
        // The column text mixes ';' and ',' separators and gives Sex no column, so only two
        // columns are kept, as checked below. The file written for this template has no header
        // row.
        var template = CsvTemplate.FromDto(new CsvTemplateDto(1, "Mine", "relatives", false, "PrimaryKey=2; RelativeName=1, Sex=", "GEDmatch"));
        var path = Path.Combine(Path.GetDirectoryName(t.Db.FilePath)!, "mine.csv");
        // 23andMe keys lose their profile URL.
        await File.WriteAllTextAsync(path, "Zed,https://you.23andme.com/profile/abc123/\n");

        // The import runs as source 1 even though the template names GEDmatch, and the key lookup
        // below uses source 1.
        var tally = await new CsvImporter().ImportAsync(t.Db, profile, kit, 1, template, path, new ImportOptions());

        Assert.Equal((CsvImportKind.Relatives, 2, 1), (template.Kind, template.Columns.Count, tally.PeopleCreated));
        Assert.Equal("Zed", await t.Db.ReadAsync(c => c.ExecuteScalarAsync<string>("SELECT MatchName FROM MatchKeys WHERE MatchSource = 1 AND MatchKey = 'abc123'")));

        var segments = BuiltIn(CsvImportKind.Segments);
        // The segments template expects a header row, so this is one data row of
        // CsvField.StartPoint fields, which stops short of the EndPoint column.
        await File.WriteAllTextAsync(path, "header\n" + string.Join(",", Enumerable.Repeat("1", CsvField.StartPoint)) + "\n");
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new CsvImporter().ImportAsync(t.Db, profile, kit, 1, segments, path, new ImportOptions()));
        Assert.Contains("EndPoint", ex.Message);
    }
}
