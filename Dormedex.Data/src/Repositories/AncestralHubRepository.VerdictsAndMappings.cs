/*
 * Records verdicts on identity candidates and assembles identity mappings, using Dapper over
 * SQLite. The confirm and reject methods run their SQL through db.WriteInTransactionAsync with
 * rebuildRelationshipIndex set. The list methods run through db.ReadAsync. ListMappingsAsync
 * starts from confirmed mappings and can append WikiTree ids taken from completed export field
 * mappings for the requested person GUIDs. PromoteAsync finds a Relatives row by trimmed WikiTree
 * id, or creates one.
 */
using Dapper;
using Dormedex.Data.Entities;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Access to identity candidates and their verdicts and to the assembled per-person
/// ancestor sets the shared-ancestor analysis builds on. Queries are parameterized and
/// cancellable.
/// </summary>
public sealed partial class AncestralHubRepository
{
    /// <summary>
    /// Accepts exactly one candidate: marks it <c>confirmed</c>, demotes every other
    /// still-<c>suggested</c> candidate for the same person to <c>deferred</c>, and writes
    /// the WikiTree id onto the person. Returns false when the candidate does not exist.
    /// </summary>
    public Task<bool> ConfirmCandidateAsync(long candidateId, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // The lookup also filters on Provider, so a candidate id that belongs to another
            // provider finds no row and the method returns false.
            var row = await conn.QueryFirstOrDefaultAsync(new CommandDefinition(
                """
                SELECT PersonId, ExternalId FROM PersonIdentityCandidate
                WHERE Id = @candidateId AND Provider = @Provider
                """,
                new { candidateId, Provider }, cancellationToken: ct)).ConfigureAwait(false);
            // Returning here means no UPDATE runs for an unknown id.
            if (row is null) return false;
            var person = (long)row.PersonId;
            var id = (string)row.ExternalId;
            // The three statements go in one command, so the confirmation, the demotion of
            // siblings and the write-back of the id onto the person happen in the same callback.
            // Only siblings still in Suggested are demoted. For example, a person has candidates 5
            // and 6 (suggested) and 7 (rejected). Confirming 5 leaves 5 confirmed, 6 deferred and
            // 7 rejected. Any WikiTreeId already on the person is overwritten.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE PersonIdentityCandidate SET Status = @Confirmed WHERE Id = @candidateId;
                UPDATE PersonIdentityCandidate SET Status = @Deferred
                 WHERE PersonId = @person AND Provider = @Provider AND Id <> @candidateId AND Status = @Suggested;
                UPDATE Relatives SET WikiTreeId = @id WHERE Id = @person;
                """,
                new { candidateId, person, Provider, Confirmed, Deferred, Suggested, id },
                cancellationToken: ct)).ConfigureAwait(false);
            return true;
        }, rebuildRelationshipIndex: true, ct);

    /// <summary>Rejects one candidate (a durable negative verdict).</summary>
    public Task<int> RejectCandidateAsync(long candidateId, CancellationToken ct = default)
        => db.WriteInTransactionAsync((conn, _) => conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE PersonIdentityCandidate SET Status = @Rejected WHERE Id = @candidateId AND Provider = @Provider
            """,
            new { candidateId, Provider, Rejected },
            cancellationToken: ct)), rebuildRelationshipIndex: true, ct);

    /// <summary>Names of hub-eligible ancestors without an accepted identity — the hub's
    /// "waiting to draft" set.</summary>
    public Task<List<(string Guid, string Name)>> ListWithoutIdentityAsync(
        CancellationToken ct = default)
        => db.ReadAsync(async conn => (await conn.QueryAsync<(string Guid, string Name)>(new CommandDefinition(
            """
            SELECT r.PersonGuid, coalesce(r.RelativeName, '')
            FROM Relatives r
            WHERE coalesce(r.IsTreeAncestor, 0) = 1 AND r.PersonGuid IS NOT NULL AND coalesce(r.WikiTreeId, '') = ''
              AND NOT EXISTS (SELECT 1 FROM PersonIdentityCandidate c
                              WHERE c.PersonId = r.Id AND c.Provider = @Provider AND c.Status = @Confirmed)
            ORDER BY ltrim(r.RelativeName) COLLATE NOCASE
            """,
            new { Provider, Confirmed }, cancellationToken: ct)))!.ToList(), ct);

    /// <summary>
    /// Every confirmed identity mapping for the hub's anchor lookup, complemented by
    /// mapping export rows whose person is also in the matched source — the local-archive
    /// fallback for people whose identity lives only in a mapping file.
    /// </summary>
    public Task<List<IdentityMapping>> ListMappingsAsync(
        IReadOnlyCollection<string>? alsoGuids = null, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // Dapper splits each row at the PersonId column. Columns before it fill the
            // IdentityMapping, and columns from PersonId onward fill the RelativeEntity. Rows
            // whose mapper returns null are removed by the Where that follows.
            var result = (await conn.QueryAsync<IdentityMapping?, RelativeEntity?, IdentityMapping?>(
                new CommandDefinition(IdentityMappingQueries.BuildListSql(Provider, Confirmed),
                    new { Provider, Confirmed }, cancellationToken: ct),
                (mapping, person) =>
                {
                    if (mapping is null || person is null) return null;
                    // An empty mapping name is replaced by the person's name. A non-empty name is
                    // kept as it is.
                    if (mapping.RelativeName.Length == 0) mapping.RelativeName = person.RelativeName;
                    // The person's GUID is used only when the mapping has none.
                    mapping.PersonGuid ??= person.PersonGuid;
                    return mapping;
                }, splitOn: "PersonId")).Where(m => m is not null).ToList();
            // The export fallback runs only for a non-empty collection. A null or empty collection
            // returns just the confirmed mappings.
            if (alsoGuids is { Count: > 0 })
            {
                // The set is seeded with the confirmed external ids and compares them ignoring
                // case, so an export value equal to a confirmed id apart from case is skipped.
                var seen = new HashSet<string>(result.Select(m => m.ExternalId),
                    StringComparer.OrdinalIgnoreCase);
                // Only WikiTreeID target rows count, excluding empty values and the literal 'New
                // Value', and only rows from exports with CompletedAt set. Dapper expands the
                // deduplicated GUID array into the IN list.
                var export = (await conn.QueryAsync<ExportFieldMapping>(new CommandDefinition(
                    """
                    SELECT MatchKeys.RelativeId, MatchKeys.SourceField, MatchKeys.TargetField, MatchKeys.MatchedValue, MatchKeys.MatchKey, MatchKeys.MatchSource,
                           MatchKeys.ExportId, MatchKeys.RelativeName, Exports.SourceSystem, Exports.ExportedAt,
                           person.Id AS PersonId, person.PersonGuid AS PersonGuid, person.RelativeName AS RelativeName, person.IsTreeAncestor AS IsTreeAncestor,
                           person.WikiTreeId AS WikiTreeId, person.GedcomXref AS GedcomXref
                    FROM ExportFieldMapping MatchKeys
                    JOIN Relatives person ON person.Id = MatchKeys.RelativeId
                    LEFT JOIN Exports ON Exports.Id = MatchKeys.ExportId
                    WHERE MatchKeys.TargetField = 'WikiTreeID' AND MatchKeys.MatchedValue <> '' AND MatchKeys.MatchedValue <> 'New Value'
                      AND person.PersonGuid IN @alsoGuids AND Exports.CompletedAt IS NOT NULL
                    """,
                    new { alsoGuids = alsoGuids.Distinct().ToArray() }, cancellationToken: ct))).ToList();
                // seen.Add both filters and records each value, so the first row carrying a
                // WikiTree id claims it. Grouping then keeps one row per person. Rows
                // (3,"Smith-1"), (3,"Smith-2"), (4,"smith-1") give: the third row is dropped as a
                // case-insensitive duplicate, and person 3 keeps only Smith-1. "First" follows the
                // query's result order, and the query has no ORDER BY. MatchSource is carried into
                // TreeId.
                var added = export
                    .Where(row => row.RelativeId > 0 && row.RelativeName.Length > 0 && seen.Add(row.MatchedValue))
                    .GroupBy(row => row.RelativeId).Select(g => g.First())
                    .Select(row => new IdentityMapping
                    {
                        Provider = Provider, ExternalId = row.MatchedValue,
                        PersonId = row.RelativeId, PersonGuid = row.PersonGuid,
                        RelativeName = row.RelativeName, IsTreeAncestor = row.IsTreeAncestor,
                        TreeId = row.MatchSource,
                    });
                // Export-derived mappings come after the confirmed ones.
                result.AddRange(added);
            }
            return result;
        }, ct);

    /// <summary>The first person holding <paramref name="key"/> in the given match
    /// source, or null when none does.</summary>
    private static Task<long?> KeyHolderAsync(SqliteConnection conn, int source, string key,
        CancellationToken ct)
        => conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT RelativeId FROM MatchKeys WHERE MatchKey = @key AND MatchSource = @source ORDER BY Id LIMIT 1",
            new { key, source }, cancellationToken: ct));

    /// <summary>Finds or creates the Relatives row for a WikiTree profile, filling in
    /// missing years and sex on an existing row.</summary>
    private static async Task<long> PromoteAsync(SqliteConnection conn, string wikiTreeId,
        string? name, int? birthYear, int? deathYear, string? sex, CancellationToken ct)
    {
        // The trimmed id is used for both the lookup and any insert.
        var id = wikiTreeId.Trim();
        // If several rows share the id, the lowest Id is reused.
        var existing = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT Id FROM Relatives WHERE WikiTreeId = @id ORDER BY Id LIMIT 1",
            new { id }, cancellationToken: ct)).ConfigureAwait(false);
        var normalSex = PeopleRepository.NormalizeSex(sex);
        if (existing is { } found)
        {
            // The UPDATE runs only when there is something to fill. coalesce keeps stored years,
            // and sex is written only when the stored value is null or empty. An empty normalized
            // sex becomes NULL through nullif.
            if (birthYear is not null || deathYear is not null || normalSex is { Length: > 0 })
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE Relatives SET BirthYear = coalesce(BirthYear, @birthYear), DeathYear = coalesce(DeathYear, @deathYear),
                                         Sex = CASE WHEN coalesce(Sex, '') = '' THEN nullif(@normalSex, '') ELSE Sex END
                    WHERE Id = @found
                    """,
                    new { found, birthYear, deathYear, normalSex }, cancellationToken: ct)).ConfigureAwait(false);
            // An existing row's name and other stored values are left untouched.
            return found;
        }
        // A new row is marked as a tree ancestor and gets a fresh GUID. A blank or missing name
        // falls back to the id, so a name of "  " with id "Smith-1" stores "Smith-1".
        // last_insert_rowid in the same command returns the new Id.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO Relatives (RelativeName, Sex, IsTreeAncestor, PersonGuid, WikiTreeId, BirthYear, DeathYear)
            VALUES (@name, nullif(@normalSex, ''), 1, @guid, @id, @birthYear, @deathYear);
            SELECT last_insert_rowid();
            """,
            new { name = string.IsNullOrWhiteSpace(name) ? id : name.Trim(), normalSex,
                guid = Guid.NewGuid().ToString(), id, birthYear, deathYear },
            cancellationToken: ct)).ConfigureAwait(false);
    }
}
