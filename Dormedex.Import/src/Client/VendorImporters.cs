/*
 * Reads DNA-match data from vendor tables in the SQLite store `c.Client` and passes each row to a
 * shared writer. Each vendor method first checks that one key table exists and returns if it does
 * not. When the table exists, it imports match rows first, then segment and ICW rows. The order
 * matters: `ResolveMatch` creates or finds the person for a match key, while `ImportSegment` and
 * `ImportIcw` only look up people already resolved, so rows for unknown keys are skipped. Every
 * row that is linked, inserted or rejected updates a counter in `c.Tally`.
 */
using Dormedex.Core.Import;
using Microsoft.Data.Sqlite;

namespace Dormedex.Import.Client;

/// <summary>
/// Imports raw match data from the local DNA-vendor stores.
/// </summary>
public static class VendorImporters
{
    /// <summary>
    /// Chromosome number treated as X. It is the highest chromosome accepted and selects the
    /// X-specific cM threshold.
    /// </summary>
    private const int ChrX = 23;

    /// <summary>Imports GEDmatch (GM_Kit / GM_Match / GM_Segment / GM_ICW).</summary>
    public static void ImportGedMatch(ImportContext c)
    {
        // If GM_Match is absent, none of the other GEDmatch tables are read.
        if (!TableExists(c.Client, "GM_Match")) return;

        // Kit details are keyed by kit number. For a duplicated kit_num, the later row replaces
        // the earlier one because the dictionary is filled through its indexer.
        var kits = ReadDictionary(c.Client,
            "SELECT kit_num, name, sex, email, mtHaplo, YHaplo FROM GM_Kit WHERE kit_num IS NOT NULL AND kit_num <> ''",
            r => r.GetString(0),
            r => new PersonInfo(Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5), null));

        // Only the first row's kita is taken as the tested kit. With an empty table this is null,
        // which StreamP binds as SQL NULL, and `kita = NULL` matches no segment rows.
        var kitA = ScalarString(c.Client, "SELECT kita FROM GM_Match LIMIT 1");

        // A kitb not found in the kit table resolves with the default PersonInfo.
        Stream(c.Client, "SELECT kitb, shared, largest FROM GM_Match", r =>
            ResolveMatch(c, VendorSource.GedMatch, Str(r, 0),
                kits, Dbl(r, 1), Dbl(r, 2), null));

        // The cM value sits at index 2 while ImportSegment takes start, end and then cM, hence the
        // 3, 4, 2 order.
        StreamP(c.Client, "SELECT kitb, chromosome, cm, p1, p2, snps FROM GM_Segment WHERE kita = $p", "$p", kitA,
            r => ImportSegment(c, VendorSource.GedMatch, Str(r, 0), Int(r, 1),
                Dbl(r, 3), Dbl(r, 4), Dbl(r, 2), Long(r, 5)));

        Stream(c.Client, "SELECT kita, kitb, totalCM FROM GM_ICW", r =>
            ImportIcw(c, VendorSource.GedMatch, Str(r, 0), Str(r, 1), Dbl(r, 2), null));
    }

    /// <summary>Imports FamilyTreeDNA (Matches2 / Chromo2 / ICW2).</summary>
    public static void ImportFtdna(ImportContext c)
    {
        if (!TableExists(c.Client, "FTDNA_Matches2")) return;

        Stream(c.Client,
            @"SELECT eKit2, Name, Female, Email, mtHaplo, yHaplo, userSurnames,
       totalCM, longestCentimorgans, strSuggestedRelationship
FROM FTDNA_Matches2",
            r =>
            {
                // A NULL Female column leaves sex unknown. Otherwise ToBool's result maps true to
                // "F" and false to "M".
                string? sex = r.IsDBNull(2) ? null : (ToBool(r.GetValue(2)) ? "F" : "M");
                var info = new PersonInfo(Str(r, 1), sex, Str(r, 3), Str(r, 4), Str(r, 5), Str(r, 6));
                ResolveMatch(c, VendorSource.Ftdna, Str(r, 0), in info, Dbl(r, 7), Dbl(r, 8), null, Str(r, 9));
            });

        // The first row's eKit1 filters segments to one kit, the same way as the GEDmatch import.
        var kitA = ScalarString(c.Client, "SELECT eKit1 FROM FTDNA_Matches2 LIMIT 1");

        StreamP(c.Client, "SELECT eKit2, chromosome, cmfloat, p1, p2, snpsI FROM FTDNA_Chromo2 WHERE eKit1 = $p", "$p", kitA,
            r => ImportSegment(c, VendorSource.Ftdna, Str(r, 0), Int(r, 1),
                Dbl(r, 3), Dbl(r, 4), Dbl(r, 2), Long(r, 5)));

        // FTDNA ICW rows carry no cM or segment count.
        Stream(c.Client, "SELECT eKitMatch1, eKitMatch2 FROM FTDNA_ICW2", r =>
            ImportIcw(c, VendorSource.Ftdna, Str(r, 0), Str(r, 1), null, null));
    }

    /// <summary>Imports AncestryDNA (matchGroups / ICW).</summary>
    public static void ImportAncestry(ImportContext c)
    {
        if (!TableExists(c.Client, "Ancestry_matchGroups")) return;

        Stream(c.Client,
            @"SELECT matchGuid, matchTestDisplayName, subjectGender, totalSharedCentimorgans,
       longestSegmentCentimorgans, sharedSegment
FROM Ancestry_matchGroups",
            r =>
            {
                // Ancestry supplies only a name and gender, and no segment table is read for this
                // vendor.
                var info = new PersonInfo(Str(r, 1), Str(r, 2), null, null, null, null);
                ResolveMatch(c, VendorSource.Ancestry, Str(r, 0), in info, Dbl(r, 3), Dbl(r, 4), Long(r, 5), null);
            });

        Stream(c.Client, "SELECT matchid, icwid, sharedCentimorgans, numSharedSegments FROM Ancestry_ICW", r =>
            ImportIcw(c, VendorSource.Ancestry, Str(r, 0), Str(r, 1), Dbl(r, 2), Long(r, 3)));
    }

    /// <summary>Imports MyHeritage (Match / Triangulate / ICW).</summary>
    public static void ImportMyHeritage(ImportContext c)
    {
        if (!TableExists(c.Client, "MH_Match")) return;

        Stream(c.Client,
            @"SELECT guid, name, gender, surnames, totalCM, largestCM, num_segments, estimated_relationship
FROM MH_Match",
            r =>
            {
                var info = new PersonInfo(Str(r, 1), Str(r, 2), null, null, null, Str(r, 3));
                ResolveMatch(c, VendorSource.MyHeritage, Str(r, 0), in info,
                    Dbl(r, 4), Dbl(r, 5), Long(r, 6), Str(r, 7));
            });

        // Unlike the GEDmatch and FTDNA segment queries, these rows are not filtered to one kit.
        Stream(c.Client, "SELECT guid2, chromosome, cm, start, end, snps FROM MH_Triangulate", r =>
            ImportSegment(c, VendorSource.MyHeritage, Str(r, 0), Int(r, 1),
                Dbl(r, 3), Dbl(r, 4), Dbl(r, 2), Long(r, 5)));

        Stream(c.Client, "SELECT id1, id2, totalCM, num_segments FROM MH_ICW", r =>
            ImportIcw(c, VendorSource.MyHeritage, Str(r, 0), Str(r, 1), Dbl(r, 2), Long(r, 3)));
    }

    /// <summary>Imports 23andMe (Matches / ICW).</summary>
    public static void ImportTwentyThreeAndMe(ImportContext c)
    {
        if (!TableExists(c.Client, "MeAnd23W_Matches")) return;

        Stream(c.Client,
            @"SELECT psid, Name, Sex, FamilySurnames, DNAShared, SegmentsShared,
       MaternalHaplogroup, PaternalHaplogroup, Relationship
FROM MeAnd23W_Matches",
            r =>
            {
                // The haplogroups fill the fourth and fifth PersonInfo slots and surnames the
                // sixth, matching the FTDNA layout. The email slot stays null.
                var info = new PersonInfo(Str(r, 1), Str(r, 2), null, Str(r, 6), Str(r, 7), Str(r, 3));
                ResolveMatch(c, VendorSource.TwentyThreeAndMe, Str(r, 0), in info,
                    Dbl(r, 4), null, Long(r, 5), Str(r, 8));
            });

        Stream(c.Client, "SELECT id1, id2, totalCM FROM MeAnd23W_ICW", r =>
            ImportIcw(c, VendorSource.TwentyThreeAndMe, Str(r, 0), Str(r, 1), Dbl(r, 2), null));
    }

    // ---- shared helpers ------------------------------------------------

    private static void ResolveMatch(ImportContext c, int source, string? key,
        IReadOnlyDictionary<string, PersonInfo> kits,
        double? cm, double? largest, long? segments, string? relationship = null)
    {
        // Checking for an empty key first keeps a null key out of the dictionary lookup, which
        // would throw on null.
        if (string.IsNullOrEmpty(key)) { c.Tally.Skipped++; return; }
        var info = kits.GetValueOrDefault(key!);
        ResolveMatch(c, source, key!, in info, cm, largest, segments, relationship);
    }

    /// <summary>
    /// A match is counted as skipped, or else resolved to a person id (created if new) and its
    /// summary upserted for c.ProfileId.
    /// </summary>
    internal static void ResolveMatch(ImportContext c, int source, string? key,
        in PersonInfo info, double? cm, double? largest, long? segments, string? relationship)
    {
        // With ImportExistingOnly, a key that names no one in the database is skipped too.
        if (string.IsNullOrEmpty(key) || (c.Options.ImportExistingOnly && c.Writer.TryGetPerson(source, key) is null))
        { c.Tally.Skipped++; return; }
        var (personId, created) = c.Writer.ResolvePerson(source, key, in info);
        if (created) c.Tally.PeopleCreated++;
        c.Writer.UpsertMatchSummary(c.ProfileId, personId, cm, largest, segments, relationship);
        c.Tally.MatchesLinked++;
    }

    internal static void ImportSegment(ImportContext c, int source, string? key,
        int chr, double? start, double? end, double? cm, long? snps)
    {
        // Segments never create people: the key must already have been resolved by a match import.
        var personId = key is null ? null : c.Writer.TryGetPerson(source, key);
        if (personId is null) { c.Tally.Skipped++; return; }
        // Int maps a NULL chromosome to 0, so such rows fail the 1–23 range. A start of 0 is
        // accepted, but an end of 0 is not.
        if (chr < 1 || chr > ChrX || start is null || end is null || end <= 0) { c.Tally.Skipped++; return; }
        // For example, an X segment (chr 23) of 5 cM is skipped when MinXCentimorgans is 7, even
        // if MinCentimorgans is lower.
        var min = chr == ChrX ? c.Options.MinXCentimorgans : c.Options.MinCentimorgans;
        // A segment with no cM value is not filtered by the threshold.
        if (cm is not null && cm < min) { c.Tally.Skipped++; return; }
        // A MinSnps of 0 disables this filter, and a missing SNP count passes it.
        if (c.Options.MinSnps > 0 && snps.HasValue && snps < c.Options.MinSnps) { c.Tally.Skipped++; return; }
        c.Writer.InsertSegment(c.KitRelativeId, personId.Value, source, chr, start!.Value, end!.Value, cm, snps);
        c.Tally.Segments++;
    }

    internal static void ImportIcw(ImportContext c, int source, string? keyA, string? keyB,
        double? cm, long? numSegments)
    {
        if (keyA is null || keyB is null) { c.Tally.Skipped++; return; }
        var a = c.Writer.TryGetPerson(source, keyA);
        var b = c.Writer.TryGetPerson(source, keyB);
        // Both people must already exist, and a pair that resolves to the same person is skipped.
        if (a is null || b is null || a == b) { c.Tally.Skipped++; return; }
        c.Writer.InsertIcw(a.Value, b.Value, source, cm, numSegments);
        c.Tally.Icws++;
    }

    private static bool TableExists(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t LIMIT 1";
        cmd.Parameters.AddWithValue("$t", table);
        // ExecuteScalar yields null when sqlite_master has no matching row.
        return cmd.ExecuteScalar() is not null;
    }

    private static void Stream(SqliteConnection conn, string sql, Action<SqliteDataReader> onRow)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) onRow(reader);
    }

    private static void StreamP(SqliteConnection conn, string sql, string param, object? value, Action<SqliteDataReader> onRow)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue(param, value ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) onRow(reader);
    }

    private static string? ScalarString(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // No row gives null. A NULL value comes back as DBNull, whose ToString is an empty string.
        return cmd.ExecuteScalar()?.ToString();
    }

    private static Dictionary<TKey, TVal> ReadDictionary<TKey, TVal>(SqliteConnection conn, string sql,
        Func<SqliteDataReader, TKey> key, Func<SqliteDataReader, TVal> val)
        where TKey : notnull
    {
        var dict = new Dictionary<TKey, TVal>();
        // For a duplicate key, the last row read wins.
        Stream(conn, sql, r => dict[key(r)] = val(r));
        return dict;
    }

    /// <summary>
    /// Any stored type, such as an integer key, is returned as text.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
    private static double? Dbl(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDouble(r.GetValue(i));
    private static long? Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToInt64(r.GetValue(i));
    /// <summary>
    /// NULL becomes 0 rather than null, so callers must treat 0 as missing.
    /// </summary>
    private static int Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));

    /// <summary>
    /// Integers are true when non-zero. Text is true only for "true" (any case) or "1", so "0",
    /// "false" and any other text are false. Remaining types go through Convert.ToBoolean.
    /// </summary>
    private static bool ToBool(object? v) => v switch
    {
        long l => l != 0,
        string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
        _ => Convert.ToBoolean(v),
    };
}
