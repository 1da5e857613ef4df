/*
 * Lists the people linked to one tree in a single read, and provides two static connection-level
 * helpers. ListFromTreeAsync runs one SQL statement over Relatives and maps each dynamic row
 * through Map. CurrentGuidAsync resolves a person's current GUID, and HasTableAsync checks the
 * schema for a table.
 */
using Dapper;

namespace Dormedex.Data.Repositories;

/// <summary>List and manage people (Relatives) of a master tree.</summary>
public sealed partial class PeopleRepository
{
    /// <summary>People of a tree, via the DGC_ mirror: Relatives linked to that tree key/name with a PersonGuid
    /// (tree key matched against either column), with key counts, kit matches and ancestor flags.
    /// Sorted by relative name. One query.</summary>
    public Task<List<PersonRow>> ListFromTreeAsync(string treeName, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // A relative is included when a DGC_PersonSourceLink row for its PersonGuid has
            // coalesce(TreeName, TreeKey) equal to @treeName, so TreeKey is only compared when
            // TreeName is null. The TreeName column comes from the link with the lowest Id for
            // that GUID, which can be a different tree. Notes takes the note with the highest Id.
            // BestKit sorts by DNAShared descending and breaks ties by lowest link Id.
            // IsWikiTreeAncestor needs a non-empty WikiTreeId, IsTreeAncestor = 1 and the person
            // as AncestorPersonId in at least one of three tables.
            const string sql = """
SELECT r.Id, r.PersonGuid AS Guid, coalesce(r.RelativeName, '') AS Name, r.GivenName, r.Surname, r.Sex,
       r.WikiTreeId, r.BirthDate, r.BirthYear, r.BirthPlace, r.DeathDate, r.DeathYear, r.DeathPlace,
       r.ContactEmail AS Email, coalesce(r.IsTreeAncestor, 0) AS IsTreeOnly,
       EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       (SELECT COUNT(*) FROM MatchKeys k WHERE k.RelativeId = r.Id) AS KeyCount,
       (SELECT group_concat(DISTINCT k.MatchSource) FROM MatchKeys k WHERE k.RelativeId = r.Id) AS KeySources,
       (SELECT n.ResearchNotes FROM RelativeNotes n WHERE n.RelativeId = r.Id ORDER BY n.Id DESC LIMIT 1) AS Notes,
       (SELECT coalesce(l.TreeName, l.TreeKey) FROM DGC_PersonSourceLink l
         WHERE l.PersonGuid = r.PersonGuid ORDER BY l.Id LIMIT 1) AS TreeName,
       (coalesce(r.WikiTreeId, '') <> '' AND coalesce(r.IsTreeAncestor, 0) = 1 AND (EXISTS (SELECT 1 FROM PersonTreeAnchor x WHERE x.AncestorPersonId = r.Id)
 OR EXISTS (SELECT 1 FROM AncestorHub x WHERE x.AncestorPersonId = r.Id)
 OR EXISTS (SELECT 1 FROM PersonCommonAncestor x WHERE x.AncestorPersonId = r.Id))) AS IsWikiTreeAncestor,
       r.ContactName AS ManagedBy,
       (SELECT COUNT(*) FROM ProfileToRelative t WHERE t.RelativeId = r.Id) AS MatchedKitCount,
       (SELECT p.Name FROM ProfileToRelative t JOIN Profiles p ON p.Id = t.ProfileId
         WHERE t.RelativeId = r.Id ORDER BY t.DNAShared DESC, t.Id LIMIT 1) AS BestKit,
       (SELECT max(t.DNAShared) FROM ProfileToRelative t WHERE t.RelativeId = r.Id) AS BestCm
FROM Relatives r WHERE r.PersonGuid IN (SELECT PersonGuid FROM DGC_PersonSourceLink WHERE coalesce(TreeName, TreeKey) = @treeName)
 ORDER BY r.RelativeName COLLATE NOCASE
""";
            // The non-generic QueryAsync yields dynamic rows whose column aliases are what Map
            // reads.
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { treeName }, cancellationToken: ct))
                .ConfigureAwait(false);
            // Stays empty when no relative matches the tree.
            var list = new List<PersonRow>();
            foreach (dynamic row in rows)
            {
                list.Add(Map(row));
            }

            return list;
        }, ct);

    // ---- shared helpers ----

    private static async Task<string> CurrentGuidAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        string personGuid,
        CancellationToken ct)
    {
        // A null id from ResolveGuidAsync means no row was found for that GUID, so the call fails
        // here instead of continuing.
        var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false)
                 ?? throw new InvalidOperationException("That person no longer exists.");
        // Returns the stored PersonGuid of the resolved row, which may differ from the GUID passed
        // in; falls back to the input only when that column is null.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT PersonGuid FROM Relatives WHERE Id = @id", new { id }, cancellationToken: ct))
            .ConfigureAwait(false) ?? personGuid;
    }

    /// <summary>
    /// Counts only sqlite_master entries of type 'table', so a view or index with that name gives
    /// false.
    /// </summary>
    private static async Task<bool> HasTableAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        string table,
        CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table", new { table },
                cancellationToken: ct))
            .ConfigureAwait(false) > 0;
}
