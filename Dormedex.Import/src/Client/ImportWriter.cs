/*
 * ImportWriter batches one import's writes over a single connection and transaction: the
 * constructor prepares every INSERT or DELETE once, and each public write method binds its
 * arguments and runs the matching command. People are identified by a (source, match key) pair
 * held in an in-memory cache, which PreloadKeys fills from existing MatchKeys rows and
 * ResolvePerson extends as it inserts new people. For a source, PreloadKeys should run before
 * ResolvePerson, so people already in the database are found instead of inserted again. Likewise
 * LinkSegments should run after the kit's InsertSegment calls, and ClearTree before the
 * InsertAncestor calls for the same person.
 */
using Dormedex.Core.Ancestry;
using Microsoft.Data.Sqlite;

namespace Dormedex.Import.Client;

/// <summary>
/// Owns the prepared INSERT commands and the relative cache for one import
/// transaction, so client drivers stay focused on parsing.
/// </summary>
public sealed class ImportWriter : IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly SqliteTransaction _tx;
    private readonly SqliteCommand _insertPerson, _insertKey, _upsertMatchSummary, _insertSegment, _insertIcw,
        _clearTree, _insertAncestor;
    /// <summary>
    /// Only holds keys loaded by PreloadKeys or inserted by ResolvePerson through this writer; a
    /// MatchKeys row that was never preloaded is invisible here.
    /// </summary>
    private readonly Dictionary<(int Source, string Key), long> _personByKey = new();

    public ImportWriter(SqliteConnection conn, SqliteTransaction tx)
    {
        _conn = conn;
        _tx = tx;

        // The trailing SELECT lets ExecuteScalar return the new row id; every inserted person gets
        // IsTreeAncestor 0 and a freshly generated GUID.
        _insertPerson = Prepare(
            """
            INSERT INTO Relatives (RelativeName, Sex, ContactEmail, MaternalHaplogroup, PaternalHaplogroup,
                                SurnameList, DataSource, IsTreeAncestor, PersonGuid)
            VALUES ($name, $sex, $email, $mat, $pat, $sur, $src, 0, $guid);
            SELECT last_insert_rowid();
            """,
            "$name", "$sex", "$email", "$mat", "$pat", "$sur", "$src", "$guid");

        // Each person created here gets exactly one key row, marked as primary, carrying the same
        // name as the person.
        _insertKey = Prepare(
            """
            INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
            VALUES ($src, $key, $name, $rid, 1)
            """,
            "$src", "$key", "$name", "$rid");

        // Despite the method name, a conflicting insert leaves the existing row unchanged rather
        // than updating it; new rows always start with Side '?'.
        _upsertMatchSummary = Prepare(
            """
            INSERT INTO ProfileToRelative (ProfileId, RelativeId, DNAShared, LargestSegment, Segments, Relationship, Side)
            VALUES ($pid, $rid, $cm, $largest, $segs, $rel, '?')
            ON CONFLICT DO NOTHING
            """,
            "$pid", "$rid", "$cm", "$largest", "$segs", "$rel");

        _insertSegment = Prepare(
            """
            INSERT INTO Matches (RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs)
            VALUES ($r1, $r2, $src, $chr, $start, $end, $cm, $snps)
            """,
            "$r1", "$r2", "$src", "$chr", "$start", "$end", "$cm", "$snps");

        _insertIcw = Prepare(
            """
            INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs, NumSegments)
            VALUES ($r1, $r2, $src, $cm, $segs)
            """,
            "$r1", "$r2", "$src", "$cm", "$segs");

        _clearTree = Prepare("DELETE FROM Ahnentafels WHERE RelativeId = $rid", "$rid");

        _insertAncestor = Prepare(
            """
            INSERT INTO Ahnentafels (RelativeId, Seq, Surname, StdSurname, Name, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace)
            VALUES ($rid, $seq, $sur, $std, $name, $sex, $by, $bp, $dy, $dp)
            """,
            "$rid", "$seq", "$sur", "$std", "$name", "$sex", "$by", "$bp", "$dy", "$dp");
    }

    /// <summary>
    /// Loads RelativeId by MatchKey for one source, so segment matches that later
    /// reference a person get a real id instead of each paying a point lookup.
    /// </summary>
    public void PreloadKeys(int source)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = _tx;
        cmd.CommandText = "SELECT MatchKey, RelativeId FROM MatchKeys WHERE MatchSource = $src";
        cmd.Parameters.AddWithValue("$src", source);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows with a NULL MatchKey are skipped because the cache key needs a string.
            if (!reader.IsDBNull(0))
                _personByKey[(source, reader.GetString(0))] = reader.GetInt64(1);
        }
    }

    /// <summary>Returns (relativeId, isNew) for a match key in a given source.</summary>
    public (long Id, bool New) ResolvePerson(int source, string key, in PersonInfo info)
    {
        // A cache hit returns without touching the database, so info is ignored and the stored
        // person's fields are not updated.
        if (_personByKey.TryGetValue((source, key), out var id))
            return (id, false);

        Set(_insertPerson, "$name", info.Name);
        Set(_insertPerson, "$sex", info.Sex);
        Set(_insertPerson, "$email", info.Email);
        Set(_insertPerson, "$mat", info.MaternalHaplogroup);
        Set(_insertPerson, "$pat", info.PaternalHaplogroup);
        Set(_insertPerson, "$sur", info.SurnameList);
        Set(_insertPerson, "$src", source);
        Set(_insertPerson, "$guid", Guid.NewGuid().ToString());
        // The id is read from the last_insert_rowid() result of the batch above.
        var rid = (long)_insertPerson.ExecuteScalar()!;

        Set(_insertKey, "$src", source);
        Set(_insertKey, "$key", key);
        Set(_insertKey, "$name", info.Name);
        Set(_insertKey, "$rid", rid);
        _insertKey.ExecuteNonQuery();

        // Caching the new id makes a repeat call with the same source and key return (rid, false)
        // instead of inserting a duplicate person.
        _personByKey[(source, key)] = rid;
        return (rid, true);
    }

    public void UpsertMatchSummary(long profileId, long relativeId,
        double? sharedCm, double? largest, long? segments, string? relationship)
    {
        Set(_upsertMatchSummary, "$pid", profileId);
        Set(_upsertMatchSummary, "$rid", relativeId);
        Set(_upsertMatchSummary, "$cm", sharedCm);
        Set(_upsertMatchSummary, "$largest", largest);
        Set(_upsertMatchSummary, "$segs", segments);
        Set(_upsertMatchSummary, "$rel", relationship);
        _upsertMatchSummary.ExecuteNonQuery();
    }

    public void InsertSegment(long r1, long r2, int source, int chr,
        double start, double end, double? cm, long? snps)
    {
        Set(_insertSegment, "$r1", r1);
        Set(_insertSegment, "$r2", r2);
        Set(_insertSegment, "$src", source);
        Set(_insertSegment, "$chr", chr);
        Set(_insertSegment, "$start", start);
        Set(_insertSegment, "$end", end);
        Set(_insertSegment, "$cm", cm);
        Set(_insertSegment, "$snps", snps);
        _insertSegment.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives each segment row of the kit person (RelativeId1; RelativeId2 is the match) one
    /// unassigned link on the profile unless it has one already, so the painter reads it.
    /// </summary>
    public void LinkSegments(long profileId, long kitRelativeId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = _tx;
        // The NOT EXISTS guard makes repeat calls add links only for segments inserted since the
        // last call, so running it again for the same profile is harmless. Each link points at
        // m.RelativeId2 as the matched person.
        cmd.CommandText = """
            INSERT INTO ProfileToMatches (ProfileId, MatchId, RelativeId, Side, GroupName, isConfirmed, isHidden)
            SELECT $pid, m.Id, m.RelativeId2, '?', '', 0, 0 FROM Matches m
            WHERE m.RelativeId1 = $kit
              AND NOT EXISTS (SELECT 1 FROM ProfileToMatches l WHERE l.MatchId = m.Id AND l.ProfileId = $pid)
            """;
        cmd.Parameters.AddWithValue("$pid", profileId);
        cmd.Parameters.AddWithValue("$kit", kitRelativeId);
        cmd.ExecuteNonQuery();
    }

    public void InsertIcw(long r1, long r2, int source, double? cm, long? numSegments)
    {
        Set(_insertIcw, "$r1", r1);
        Set(_insertIcw, "$r2", r2);
        Set(_insertIcw, "$src", source);
        Set(_insertIcw, "$cm", cm);
        Set(_insertIcw, "$segs", numSegments);
        _insertIcw.ExecuteNonQuery();
    }

    /// <summary>Removes a person's stored tree, so an import replaces it instead of adding to it.</summary>
    public void ClearTree(long relativeId)
    {
        Set(_clearTree, "$rid", relativeId);
        _clearTree.ExecuteNonQuery();
    }

    /// <summary>One Ahnentafel row; StdSurname is the surname through Core's SurnameNormalizer.</summary>
    public void InsertAncestor(long relativeId, long seq, string? name, string? surname, string? sex,
        long? birthYear, string? birthPlace, long? deathYear, string? deathPlace)
    {
        Set(_insertAncestor, "$rid", relativeId);
        Set(_insertAncestor, "$seq", seq);
        Set(_insertAncestor, "$sur", surname);
        // A null surname is normalized as an empty string, so StdSurname gets whatever the
        // normalizer yields for "" while Surname itself stays NULL.
        Set(_insertAncestor, "$std", SurnameNormalizer.ToStdSurname(surname ?? ""));
        Set(_insertAncestor, "$name", name);
        Set(_insertAncestor, "$sex", sex);
        Set(_insertAncestor, "$by", birthYear);
        Set(_insertAncestor, "$bp", birthPlace);
        Set(_insertAncestor, "$dy", deathYear);
        Set(_insertAncestor, "$dp", deathPlace);
        _insertAncestor.ExecuteNonQuery();
    }

    /// <summary>
    /// Lookup only: unlike ResolvePerson it never inserts, and it returns null for any key not
    /// cached by this writer.
    /// </summary>
    public long? TryGetPerson(int source, string key)
        => _personByKey.TryGetValue((source, key), out var id) ? id : null;

    /// <summary>
    /// Every parameter is declared up front with a null value so Set can later address it by name.
    /// Prepare compiles the statement once, so repeated calls only rebind values.
    /// </summary>
    private SqliteCommand Prepare(string sql, params string[] parameters)
    {
        var cmd = _conn.CreateCommand();
        cmd.Transaction = _tx;
        cmd.CommandText = sql;
        foreach (var p in parameters) cmd.Parameters.Add(new SqliteParameter(p, null));
        cmd.Prepare();
        return cmd;
    }

    /// <summary>
    /// Null is mapped to DBNull.Value because ADO.NET parameters express SQL NULL that way; this is
    /// how optional fields such as cm or snps become NULL columns.
    /// </summary>
    private static void Set(SqliteCommand cmd, string name, object? value)
        => cmd.Parameters[name].Value = value ?? DBNull.Value;

    /// <summary>
    /// Only the prepared commands are disposed; the connection and transaction were passed in, so
    /// the caller still owns them and must commit or roll back.
    /// </summary>
    public void Dispose()
    {
        _insertPerson.Dispose();
        _insertKey.Dispose();
        _upsertMatchSummary.Dispose();
        _insertSegment.Dispose();
        _insertIcw.Dispose();
        _clearTree.Dispose();
        _insertAncestor.Dispose();
    }
}
