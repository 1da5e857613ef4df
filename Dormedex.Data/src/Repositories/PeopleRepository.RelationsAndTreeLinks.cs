/*
 * Reads, edits and deletes person-to-person relations held in two tables, PersonRelationships and
 * DGC_PersonLink, and maps people from external trees to local Relatives rows. GetRelationsAsync
 * builds relation ids with an "r:" prefix for PersonRelationships rows and an "l:" prefix for
 * DGC_PersonLink rows. ParseRelationId reads that prefix back so that updates and deletes target
 * the matching table. GetOrCreateFromTreeAsync finds or creates the local person behind a
 * source-kind, tree-key and external-id triple and records that link. GetTreeSourcesAsync counts
 * the linked people in each tree.
 */
using Dapper;
using Dormedex.Core;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    /// <summary>
    /// A null personGuid returns every relation. Otherwise the guid is resolved to a Relatives id
    /// first, and the legacy query filters by the PersonGuid stored on that row rather than by the
    /// input string.
    /// </summary>
    public Task<List<PersonRelation>> GetRelationsAsync(string? personGuid = null, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            long? id = null;
            string? guid = null;
            if (personGuid is not null)
            {
                id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
                // An unknown guid returns an empty list without running either relation query.
                if (id is null) return new List<PersonRelation>();
                guid = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT PersonGuid FROM Relatives WHERE Id = @id", new { id }, cancellationToken: ct)).ConfigureAwait(false);
            }
            // "@id IS NULL" turns the filter off when listing everything, and a relation matches
            // when the person is on either side of it.
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT pr.Id, c.PersonGuid AS PersonGuid, p.PersonGuid AS RelatedGuid, pr.RelationType AS Type,
                       pr.Confidence, pr.ConfidenceLabel, pr.Sources, pr.DnaConfirmed, pr.Notes
                FROM PersonRelationships pr
                JOIN Relatives c ON c.Id = pr.PersonId JOIN Relatives p ON p.Id = pr.RelatedPersonId
                WHERE @id IS NULL OR pr.PersonId = @id OR pr.RelatedPersonId = @id
                ORDER BY pr.Id
                """, new { id }, cancellationToken: ct)).ConfigureAwait(false);
            var result = new List<PersonRelation>();
            foreach (var r in rows) result.Add(MapRelation($"r:{(long)r.Id}", r));
            // Legacy rows are added only when DGC_PersonLink exists, and they come after the
            // others. The list is therefore every "r:" row by Id, followed by every "l:" row by
            // Id.
            if (await HasTableAsync(conn, "DGC_PersonLink", ct).ConfigureAwait(false))
            {
                // The legacy table has no label or DNA column, so these rows always map with a
                // NULL ConfidenceLabel and DnaConfirmed set to 0.
                var legacy = await conn.QueryAsync(new CommandDefinition(
                    """
                    SELECT Id, PersonGuidA AS PersonGuid, PersonGuidB AS RelatedGuid, LinkType AS Type,
                           Confidence, NULL AS ConfidenceLabel, Sources, 0 AS DnaConfirmed, Notes
                    FROM DGC_PersonLink
                    WHERE @guid IS NULL OR PersonGuidA = @guid OR PersonGuidB = @guid
                    ORDER BY Id
                    """, new { guid }, cancellationToken: ct)).ConfigureAwait(false);
                foreach (var l in legacy) result.Add(MapRelation($"l:{(long)l.Id}", l));
            }
            return result;
        }, ct);

    /// <summary>Update confidence/label/sources/notes/dna of "l:&lt;Id&gt;" or "r:&lt;Id&gt;".</summary>
    public Task UpdateRelationAsync(PersonRelation relation, CancellationToken ct = default) =>
        db.WriteInTransactionAsync<int>(async (conn, _) =>
        {
            // ParseRelationId throws on a malformed id before any SQL runs.
            var (isNew, id) = ParseRelationId(relation.Id);
            // DGC_PersonLink has no ConfidenceLabel or DnaConfirmed column, so those fields are
            // dropped for "l:" ids. An id that matches no row updates nothing and raises no error.
            await conn.ExecuteAsync(new CommandDefinition(
                isNew
                    ? "UPDATE PersonRelationships SET Confidence = @Confidence, ConfidenceLabel = @ConfidenceLabel, Sources = @Sources, DnaConfirmed = @dna, Notes = @Notes, DateUpdated = @now WHERE Id = @id"
                    : "UPDATE DGC_PersonLink SET Confidence = @Confidence, Sources = @Sources, Notes = @Notes, DateUpdated = @now WHERE Id = @id",
                new { id, relation.Confidence, relation.ConfidenceLabel, relation.Sources, dna = relation.DnaConfirmed ? 1 : 0, relation.Notes, now = clock.Stamp() },
                cancellationToken: ct)).ConfigureAwait(false);
            // The result is a placeholder, because WriteInTransactionAsync is called with an int
            // result type.
            return 0;
        }, ct: ct);

    public Task DeleteRelationAsync(string relationId, CancellationToken ct = default) =>
        db.WriteInTransactionAsync<int>(async (conn, _) =>
        {
            var (isNew, id) = ParseRelationId(relationId);
            await conn.ExecuteAsync(new CommandDefinition(
                isNew ? "DELETE FROM PersonRelationships WHERE Id = @id" : "DELETE FROM DGC_PersonLink WHERE Id = @id",
                new { id }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, ct: ct);

    /// <summary>
    /// For example, "r:42" gives (true, 42), "l:7" gives (false, 7), and "x:1", "r:" or "r:ab"
    /// throw. The length check ensures at least one character follows the colon.
    /// </summary>
    private static (bool IsNew, long Id) ParseRelationId(string relationId)
    {
        if (relationId.Length > 2 && relationId[1] == ':' &&
            long.TryParse(relationId.AsSpan(2), out var id) && relationId[0] is 'l' or 'r')
            return (relationId[0] == 'r', id);
        throw new ArgumentException($"'{relationId}' is not a relationship id.", nameof(relationId));
    }

    public Task<string> GetOrCreateFromTreeAsync(string sourceKind, string treeKey, string externalPersonId, string? treeName, PersonFields seed, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            var linked = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                """
                SELECT PersonGuid FROM DGC_PersonSourceLink
                WHERE SourceKind = @sourceKind AND TreeKey = @treeKey AND ExternalPersonId = @externalPersonId LIMIT 1
                """, new { sourceKind, treeKey, externalPersonId }, cancellationToken: ct)).ConfigureAwait(false);
            // The person is reused only when the stored link still resolves. The guid is then read
            // back from the resolved Relatives row, and the link's own guid is the fallback when
            // that read returns null.
            if (linked is not null && await PersonUpsertRepository.ResolveGuidAsync(conn, linked, ct).ConfigureAwait(false) is { } guidId)
            {
                return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT PersonGuid FROM Relatives WHERE Id = @existing", new { existing = guidId }, cancellationToken: ct)).ConfigureAwait(false) ?? linked;
            }

            // When no link exists or it no longer resolves, a new person is created. It is stored
            // with Status 0, isProfileRelative 0 and IsTreeAncestor 1, and the birth and death
            // years are derived from the seed dates.
            var guid = Guid.NewGuid().ToString();
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO Relatives (RelativeName, GivenName, Surname, Sex, BirthDate, BirthYear, BirthPlace,
                                       DeathDate, DeathYear, DeathPlace, Status, isProfileRelative, IsTreeAncestor,
                                       PersonGuid, StatusDate)
                VALUES (@Name, @GivenName, @Surname, @sex, @BirthDate, @birthYear, @BirthPlace,
                        @DeathDate, @deathYear, @DeathPlace, 0, 0, 1, @guid, @now)
                """,
                new
                {
                    seed.Name,
                    seed.GivenName,
                    seed.Surname,
                    sex = NormalizeSex(seed.Sex),
                    seed.BirthDate,
                    birthYear = Year(seed.BirthDate),
                    seed.BirthPlace,
                    seed.DeathDate,
                    deathYear = Year(seed.DeathDate),
                    seed.DeathPlace,
                    guid,
                    now = clock.Stamp()
                }, cancellationToken: ct)).ConfigureAwait(false);

            // Deleting before inserting replaces any stale link for the same triple. This leaves a
            // single link from this path, pointing at the new guid.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                DELETE FROM DGC_PersonSourceLink
                WHERE SourceKind = @sourceKind AND TreeKey = @treeKey AND ExternalPersonId = @externalPersonId;
                INSERT INTO DGC_PersonSourceLink (PersonGuid, SourceKind, TreeKey, ExternalPersonId, TreeName, DateCreated)
                VALUES (@guid, @sourceKind, @treeKey, @externalPersonId, @treeName, @now)
                """,
                new { guid, sourceKind, treeKey, externalPersonId, treeName, now = clock.Stamp() }, cancellationToken: ct)).ConfigureAwait(false);
            return guid;
        }, ct: ct);

    /// <summary>
    /// Trees with no TreeName are grouped under their TreeKey. Count is the number of distinct
    /// linked people, and rows are sorted by the displayed name.
    /// </summary>
    public Task<List<(string TreeName, int Count)>> GetTreeSourcesAsync(CancellationToken ct = default) =>
        db.ReadAsync(async conn => (await conn.QueryAsync<(string, int)>(new CommandDefinition(
            """
            SELECT coalesce(TreeName, TreeKey) AS TreeName, COUNT(DISTINCT PersonGuid) AS Count
            FROM DGC_PersonSourceLink GROUP BY coalesce(TreeName, TreeKey) ORDER BY 1
            """, cancellationToken: ct)).ConfigureAwait(false)).ToList(), ct);
}
