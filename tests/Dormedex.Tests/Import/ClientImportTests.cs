/*
 * Builds a client SQLite database of vendor tables beside a fresh test database and runs the
 * client importer into a profile. It then checks each vendor's tally and the rows written. The two
 * SQL scripts are plain table fixtures. The first test loads both of them, so the GEDmatch and
 * FTDNA passes run in one import. It then imports again to show that people and profile links are
 * not duplicated while segment and ICW rows are. The second test shows that a vendor with
 * incomplete tables ends as a warning in its own tally, without failing the whole import or the
 * other vendors.
 */
using Dapper;
using Dormedex.Core.Import;
using Dormedex.Import.Client;
using Microsoft.Data.Sqlite;

namespace Dormedex.Tests.Import;

public class ClientImportTests
{
    private const string GedMatchTables = """
        CREATE TABLE GM_Kit (kit_num TEXT, name TEXT, sex TEXT, email TEXT, mtHaplo TEXT, YHaplo TEXT);
        INSERT INTO GM_Kit VALUES ('B1', 'Bea One', 'F', 'b1@x', 'H1', NULL), ('B2', 'Ben Two', 'M', NULL, NULL, 'R1b');
        CREATE TABLE GM_Match (kita TEXT, kitb TEXT, shared REAL, largest REAL);
        INSERT INTO GM_Match VALUES ('A1', 'B1', 50, 20), ('A1', 'B2', 20, 8);
        CREATE TABLE GM_Segment (kita TEXT, kitb TEXT, chromosome INTEGER, cm REAL, p1 REAL, p2 REAL, snps INTEGER);
        INSERT INTO GM_Segment VALUES ('A1', 'B1', 1, 20, 1000000, 5000000, 900), ('A1', 'B1', 2, 3, 1, 2, 100),
                                      ('A1', 'B2', 23, 8, 100, 900, 500);
        CREATE TABLE GM_ICW (kita TEXT, kitb TEXT, totalCM REAL);
        INSERT INTO GM_ICW VALUES ('B1', 'B2', 12);
        """;

    internal const string FtdnaTables = """
        CREATE TABLE FTDNA_Matches2 (eKit1 TEXT, eKit2 TEXT, Name TEXT, Female INTEGER, Email TEXT, mtHaplo TEXT, yHaplo TEXT,
            userSurnames TEXT, totalCM REAL, longestCentimorgans REAL, strSuggestedRelationship TEXT);
        INSERT INTO FTDNA_Matches2 VALUES ('F0', 'F1', 'Fay', 1, NULL, NULL, NULL, 'Lee', 40, 15, '2C'),
                                          ('F0', 'F2', 'Fred', 0, NULL, NULL, NULL, NULL, 30, 10, '3C');
        CREATE TABLE FTDNA_Chromo2 (eKit1 TEXT, eKit2 TEXT, chromosome INTEGER, cmfloat REAL, p1 REAL, p2 REAL, snpsI INTEGER);
        INSERT INTO FTDNA_Chromo2 VALUES ('F0', 'F1', 3, 10, 2000000, 9000000, 1200);
        CREATE TABLE FTDNA_ICW2 (eKitMatch1 TEXT, eKitMatch2 TEXT);
        INSERT INTO FTDNA_ICW2 VALUES ('F1', 'F2');
        """;

    /// <summary>A client database with <paramref name="sql"/>'s tables beside the test database.</summary>
    private static string ClientDb(TestDb t, string sql)
    {
        // Placing client.db in the test database's temp folder means TestDb's disposal deletes it
        // with everything else.
        var path = Path.Combine(Path.GetDirectoryName(t.Db.FilePath)!, "client.db");
        // Pooling is off so that disposing the connection closes the file instead of keeping it in
        // the pool, leaving it free for the importer and for deletion.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        // Dapper runs the whole multi-statement script in one call.
        conn.Execute(sql);
        return path;
    }

    /// <summary>
    /// The profile gets only a name and no RelativeId, so the importer has to create the kit person
    /// itself; the first test reads that id back from Profiles afterwards.
    /// </summary>
    private static Task<long> ProfileAsync(TestDb t) =>
        t.Db.WriteAsync(c => c.ExecuteScalarAsync<long>("INSERT INTO Profiles (Name) VALUES ('Ann'); SELECT last_insert_rowid()"));

    [Fact]
    public async Task Imports_two_vendors_and_a_second_run_adds_no_people_or_links()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await ProfileAsync(t);
        var client = ClientDb(t, GedMatchTables + FtdnaTables);

        var result = await new AlnoTroClientImporter().ImportAsync(t.Db, profile, client, new ImportOptions());

        // The error text is the assertion message, so a failed import shows why.
        Assert.True(result.Succeeded, result.Error);
        // An import is expected to leave a backup file on disk.
        Assert.True(File.Exists(result.BackupPath));
        // Kits B1 and B2 give two people and two profile links, two of the three GM_Segment rows
        // are kept and one is skipped, and the single GM_ICW row gives one ICW.
        var gm = result.Tally("GEDmatch");
        // The 3 cM segment falls under the 7 cM minimum.
        Assert.Equal((2, 2, 2, 1, 1), (gm.PeopleCreated, gm.MatchesLinked, gm.Segments, gm.Icws, gm.Skipped));
        // F1 and F2 come from FTDNA_Matches2, plus the one FTDNA_Chromo2 row and the one
        // FTDNA_ICW2 row; no skip count is checked for this vendor.
        var ft = result.Tally("FTDNA");
        Assert.Equal((2, 2, 1, 1), (ft.PeopleCreated, ft.MatchesLinked, ft.Segments, ft.Icws));

        var kit = await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT RelativeId FROM Profiles WHERE Id = @profile", new { profile }));
        // Bea is found through her GEDmatch key B1, and the GM_Match figures 50 and 20 are
        // expected on her profile link as shared and largest cM.
        var bea = await t.Db.ReadAsync(c => c.QuerySingleAsync(
            "SELECT r.Id, r.RelativeName, r.Sex, r.MaternalHaplogroup, p.DNAShared, p.LargestSegment FROM Relatives r " +
            "JOIN MatchKeys k ON k.RelativeId = r.Id AND k.MatchSource = 3 AND k.MatchKey = 'B1' " +
            "JOIN ProfileToRelative p ON p.RelativeId = r.Id AND p.ProfileId = @profile", new { profile }));
        Assert.Equal(("Bea One", "F", "H1", 50.0, 20.0), ((string)bea.RelativeName, (string)bea.Sex, (string)bea.MaternalHaplogroup, (double)bea.DNAShared, (double)bea.LargestSegment));
        // FTDNA has no sex column, so Female = 1 for F1 is expected to become Sex 'F'.
        Assert.Equal("F", await t.Db.ReadAsync(c => c.ExecuteScalarAsync<string>(
            "SELECT r.Sex FROM Relatives r JOIN MatchKeys k ON k.RelativeId = r.Id WHERE k.MatchSource = 2 AND k.MatchKey = 'F1'")));
        // The segment runs from the kit person to Bea and carries chromosome 1's positions, cM and
        // SNPs from GM_Segment.
        var segment = await t.Db.ReadAsync(c => c.QuerySingleAsync(
            "SELECT RelativeId1, Chr, StartPoint, EndPoint, cMs, SNPs FROM Matches WHERE RelativeId2 = @id", new { id = (long)bea.Id }));
        Assert.Equal((kit, 1L, 1000000.0, 5000000.0, 20.0, 900L),
            ((long)segment.RelativeId1, (long)segment.Chr, (double)segment.StartPoint, (double)segment.EndPoint, (double)segment.cMs, (long)segment.SNPs));

        // A second run over the same client file must create no new people.
        var again = await new AlnoTroClientImporter().ImportAsync(t.Db, profile, client, new ImportOptions());
        Assert.Equal(0, again.TotalPeople);
        // Two GEDmatch ICWs means one per run, and six segment rows means the three kept per run
        // (two GEDmatch, one FTDNA) written twice.
        var counts = await t.Db.ReadAsync(c => c.QuerySingleAsync<(long, long, long, long, long)>(
            "SELECT (SELECT COUNT(*) FROM Relatives), (SELECT COUNT(*) FROM ProfileToRelative), (SELECT COUNT(*) FROM ICWs WHERE MatchSource = 3), " +
            "(SELECT COUNT(*) FROM Matches), (SELECT COUNT(DISTINCT MatchId) FROM ProfileToMatches WHERE ProfileId = @profile)", new { profile }));
        // Four matches and the placeholder kit person; the ICW and segment rows are written again on a
        // second run, and each segment row has its one painter link.
        Assert.Equal((5L, 4L, 2L, 6L, 6L), counts);
        // The total equals this profile's distinct count, so every painter link belongs to this
        // profile.
        Assert.Equal(6L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM ProfileToMatches")));
    }

    [Fact]
    public async Task Absent_vendor_tables_are_skipped_and_a_failing_vendor_is_a_warning()
    {
        await using var t = await TestDb.CreateAsync();
        var profile = await ProfileAsync(t);
        // GM_Match without GM_Kit: GEDmatch starts and fails; Ancestry, MyHeritage and 23andMe have no tables.
        var client = ClientDb(t, "CREATE TABLE GM_Match (kita TEXT, kitb TEXT, shared REAL, largest REAL);" + FtdnaTables);

        var result = await new AlnoTroClientImporter().ImportAsync(t.Db, profile, client, new ImportOptions());

        // Succeeded stays true even though one vendor threw; the failure shows only as a tally
        // warning.
        Assert.True(result.Succeeded);
        Assert.Contains(result.Tally("GEDmatch").Warnings, w => w.StartsWith("GEDmatch import failed"));
        Assert.Equal(2, result.Tally("FTDNA").PeopleCreated);
        // Vendors with no tables still appear in Tallies, with nothing created, no warnings and no
        // skips.
        Assert.All(result.Tallies.Where(x => x.Source is "Ancestry" or "MyHeritage" or "23andMe"),
            x => Assert.Equal((0, 0, 0), (x.PeopleCreated, x.Warnings.Count, x.Skipped)));
        // The failed GEDmatch pass leaves no GEDmatch match keys behind.
        Assert.Equal(0L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM MatchKeys WHERE MatchSource = 3")));
    }
}
