/*
 * Adds one relationship row for a PersonRelation inside a write transaction and returns a newly
 * generated GUID string. The ownership lookup over both person ids runs first, and its at value is
 * stored as the row's TreeId and passed on to RecordEdgeAsync. The edge is recorded in the same
 * transaction, after the insert.
 */
using Dapper;

namespace Dormedex.Data.Repositories;

// Left out of the build: the kept AddRelationAsync is in PeopleRepository.AddRelation.cs. This one takes
// PersonRelation members that the record lacks (PersonId, RelatedPersonId, RelationType) and
// PersonRelationships columns no schema has (PersonGuid, RelatedPersonGuid, TreeId), and calls
// TreeOwnership and MathematicalLinkRepository, which exist nowhere.
public sealed partial class PeopleRepository
{
    public Task<string> AddRelationAsync(PersonRelation relation, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            // Runs before the insert, so anything it throws ends the transaction before a row is
            // written.
            var (owner, at) = await TreeOwnership.ExpectOneAsync(conn, new[] { relation.PersonId, relation.RelatedPersonId }, "People/AddRelation", ct).ConfigureAwait(false);
            var guid = Guid.NewGuid().ToString();
            // DnaConfirmed is stored as 1 or 0, and DateCreated takes clock.Stamp() read as the
            // parameters are built.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO PersonRelationships (PersonGuid, RelatedPersonGuid, PersonId, RelatedPersonId,
                                                 RelationType, Confidence, ConfidenceLabel, Sources,
                                                 DnaConfirmed, Notes, TreeId, DateCreated)
                VALUES (@PersonGuid, @relatedPersonId, @personId, @relatedPersonId,
                        @RelationType, @Confidence, @ConfidenceLabel, @Sources,
                        @dna, @Notes, @at, @now)
                """,
                new
                {
                    guid,
                    personId = relation.PersonId,
                    relatedPersonId = relation.RelatedPersonId,
                    relation.RelationType,
                    relation.Confidence,
                    relation.ConfidenceLabel,
                    relation.Sources,
                    dna = relation.DnaConfirmed ? 1 : 0,
                    relation.Notes,
                    now = clock.Stamp(),
                    at,
                    owner
                }, cancellationToken: ct)).ConfigureAwait(false);

            // Recorded on the same connection and transaction, so an exception here comes back
            // through the same transaction call as a failed insert.
            await MathematicalLinkRepository.RecordEdgeAsync(conn, relation.PersonId, relation.RelatedPersonId, at, ct).ConfigureAwait(false);
            return guid;
        }, restoreOnFailure: true, ct);
}
