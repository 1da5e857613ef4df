/*
 * Imports a GEDCOM file into a kit person's Ahnentafel rows and checks the numbering, the parsed
 * fields, and what happens when the file lacks that person. SetUpAsync creates the kit relative
 * under a given name and writes the three-generation fixture to disk. The importer then has to
 * find that person in the file by name and number their ancestors. Ida's family link points to F9,
 * which has no record, yet the import still succeeds.
 */
using Dapper;
using Dormedex.Import.Gedcom;

namespace Dormedex.Tests.Import;

public class GedcomImportTests
{
    /// <summary>Ann, her parents and her four grandparents; Ida's family line names a missing record.</summary>
    internal const string ThreeGenerations = """
        0 HEAD
        1 SOUR Test
        1 CHAR UTF-8
        0 @I1@ INDI
        1 NAME Ann /Lee/
        1 SEX F
        1 FAMC @F1@
        0 @I2@ INDI
        1 NAME John /Lee/
        1 SEX M
        1 BIRT
        2 DATE ABT 1920
        2 PLAC London
        1 DEAT
        2 DATE 3 MAR 1990
        2 PLAC Leeds
        1 FAMC @F2@
        1 FAMS @F1@
        0 @I3@ INDI
        1 NAME Mary /Smith/
        1 SEX F
        1 FAMC @F3@
        0 @I4@ INDI
        1 NAME Peter /Lee/
        0 @I5@ INDI
        1 NAME Eva /Brown/
        0 @I6@ INDI
        1 NAME Tom /Smith/
        0 @I7@ INDI
        1 NAME Ida /Cole/
        1 FAMC @F9@
        0 @F1@ FAM
        1 HUSB @I2@
        1 WIFE @I3@
        1 CHIL @I1@
        0 @F2@ FAM
        1 HUSB @I4@
        1 WIFE @I5@
        0 @F3@ FAM
        1 HUSB @I6@
        1 WIFE @I7@
        0 TRLR
        """;

    /// <summary>
    /// The kit relative's name is what the importer must find among the file's people.
    /// </summary>
    private static async Task<(long Kit, string Path)> SetUpAsync(TestDb t, string kitName)
    {
        var kit = await t.Db.WriteAsync(c => c.ExecuteScalarAsync<long>(
            "INSERT INTO Relatives (RelativeName) VALUES (@kitName); SELECT last_insert_rowid()", new { kitName }));
        var path = Path.Combine(Path.GetDirectoryName(t.Db.FilePath)!, "tree.ged");
        await File.WriteAllTextAsync(path, ThreeGenerations);
        return (kit, path);
    }

    [Fact]
    public async Task Writes_the_kit_persons_three_generations_numbered_as_an_Ahnentafel()
    {
        await using var t = await TestDb.CreateAsync();
        // Lower-case 'ann lee' still matches 'Ann /Lee/', so name matching ignores case.
        var (kit, path) = await SetUpAsync(t, "ann lee");

        // Ann is 1, and a person n has father 2n and mother 2n+1. That gives John 2 and Mary 3,
        // then John's parents Peter 4 and Eva 5, and Mary's parents Tom 6 and Ida 7.
        var tally = await new GedcomImporter().ImportAsync(t.Db, kit, path);
        // A second run replaces the tree instead of adding to it.
        await new GedcomImporter().ImportAsync(t.Db, kit, path);

        // The first run's tally counts all seven people.
        Assert.Equal(7, tally.MatchesLinked);
        var rows = (await t.Db.ReadAsync(c => c.QueryAsync<(long, string)>(
            "SELECT Seq, Name FROM Ahnentafels WHERE RelativeId = @kit ORDER BY Seq", new { kit }))).ToList();
        Assert.Equal([(1L, "Ann Lee"), (2L, "John Lee"), (3L, "Mary Smith"), (4L, "Peter Lee"), (5L, "Eva Brown"), (6L, "Tom Smith"), (7L, "Ida Cole")], rows);
        // ABT 1920 and 3 MAR 1990 each yield a bare year, and the slashes around the GEDCOM
        // surname are dropped.
        Assert.Equal(("Lee", "Lee", "M", 1920L, "London", 1990L, "Leeds"), await t.Db.ReadAsync(c => c.QuerySingleAsync<(string, string, string, long, string, long, string)>(
            "SELECT Surname, StdSurname, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace FROM Ahnentafels WHERE RelativeId = @kit AND Seq = 2", new { kit })));
    }

    [Fact]
    public async Task A_file_without_the_kit_person_is_refused_and_the_stored_tree_kept()
    {
        await using var t = await TestDb.CreateAsync();
        var (kit, path) = await SetUpAsync(t, "Zoe Quinn");
        // A tree row stored before the import lets the test check that it survives the refusal.
        await t.Db.WriteAsync(c => c.ExecuteAsync("INSERT INTO Ahnentafels (RelativeId, Seq, Name) VALUES (@kit, 1, 'Zoe Quinn')", new { kit }));

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new GedcomImporter().ImportAsync(t.Db, kit, path));

        Assert.Contains("Zoe Quinn", ex.Message);
        // The one existing row is still the only row.
        Assert.Equal(1L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Ahnentafels")));
    }
}
