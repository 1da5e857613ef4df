/*
 * Adds one relation between two people in a single database write transaction, picking the table
 * by relation type. Parent types resolve both guids to row ids and store a directed
 * child-to-parent row. Every other type stores a pair of current guids in a link table. Both paths
 * first look for a matching row and return its id if one exists, so repeating a call with the same
 * pair and type returns the same prefixed id.
 */
using Dapper;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    /// <summary>
    /// Records a relation between two people. Parent types go to <c>PersonRelationships</c> keyed by the
    /// people's row ids; every other type becomes a <c>DGC_PersonLink</c> between their current guids.
    /// An identical existing row is reused. Result: <c>r:{id}</c> for a relation, <c>l:{id}</c> for a link.
    /// </summary>
    public Task<string> AddRelationAsync(PersonRelation relation, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            // One timestamp is taken per call and written to both DateCreated and DateUpdated of
            // any new row.
            var now = clock.Stamp();

            if (IsParentType(relation.Type))
            {
                // Both people must resolve. If either is missing, an InvalidOperationException is
                // thrown before any insert.
                var child = await PersonUpsertRepository.ResolveGuidAsync(conn, relation.PersonGuid, ct).ConfigureAwait(false)
                            ?? throw new InvalidOperationException("That person no longer exists.");
                var parent = await PersonUpsertRepository.ResolveGuidAsync(conn, relation.RelatedGuid, ct).ConfigureAwait(false)
                             ?? throw new InvalidOperationException("That person no longer exists.");
                if (child == parent)
                    throw new InvalidOperationException("A person cannot be their own parent.");

                // The type is lowercased here and the column is lowercased in SQL, so 'Father' and
                // 'father' match the same row. New rows store the lowercased form.
                var type = relation.Type.ToLowerInvariant();
                // The lookup is directed: a row with child and parent swapped does not count as a
                // match.
                var existingRelation = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT Id FROM PersonRelationships WHERE PersonId = @child AND RelatedPersonId = @parent AND lower(RelationType) = @type LIMIT 1",
                    new { child, parent, type }, cancellationToken: ct)).ConfigureAwait(false);
                if (existingRelation is { } relationId)
                    return "r:" + relationId;

                // The SQLite batch inserts the row, then reads last_insert_rowid() on the same
                // connection to get the new Id. DnaConfirmed is stored as 0 only when it is false
                // and as 1 otherwise.
                var newRelationId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(@"INSERT INTO PersonRelationships (PersonId, RelatedPersonId, RelationType, Confidence, ConfidenceLabel,
                                 Sources, DnaConfirmed, Notes, DateCreated, DateUpdated)
VALUES (@child, @parent, @type, @Confidence, @ConfidenceLabel, @Sources, @dna, @Notes, @now, @now);
SELECT last_insert_rowid();",
                    new
                    {
                        child, parent, type,
                        relation.Confidence, relation.ConfidenceLabel, relation.Sources,
                        dna = relation.DnaConfirmed != false ? 1 : 0,
                        relation.Notes, now
                    }, cancellationToken: ct)).ConfigureAwait(false);
                return "r:" + newRelationId;
            }

            // Both guids are mapped to their current form before comparison, and the self-link
            // check ignores case.
            var personA = await CurrentGuidAsync(conn, relation.PersonGuid, ct).ConfigureAwait(false);
            var personB = await CurrentGuidAsync(conn, relation.RelatedGuid, ct).ConfigureAwait(false);
            if (string.Equals(personA, personB, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A person cannot be linked to themselves.");

            var linkType = relation.Type.ToLowerInvariant();
            // The pair is matched in either order, so an existing A–B link is found when B–A is
            // requested.
            var existingLink = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(@"SELECT Id FROM DGC_PersonLink WHERE lower(LinkType) = @linkType
  AND ((PersonGuidA = @a AND PersonGuidB = @b) OR (PersonGuidA = @b AND PersonGuidB = @a)) LIMIT 1",
                new { linkType, a = personA, b = personB }, cancellationToken: ct)).ConfigureAwait(false);
            if (existingLink is { } linkId)
                return "l:" + linkId;

            // Unlike the parent path, a link stores no ConfidenceLabel or DnaConfirmed value.
            var newLinkId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(@"INSERT INTO DGC_PersonLink (PersonGuidA, PersonGuidB, LinkType, Confidence, Sources, Notes, DateCreated, DateUpdated)
VALUES (@a, @b, @linkType, @Confidence, @Sources, @Notes, @now, @now);
SELECT last_insert_rowid();",
                new
                {
                    a = personA, b = personB, linkType,
                    relation.Confidence, relation.Sources, relation.Notes, now
                }, cancellationToken: ct)).ConfigureAwait(false);
            return "l:" + newLinkId;
        }, ct: ct);
}
