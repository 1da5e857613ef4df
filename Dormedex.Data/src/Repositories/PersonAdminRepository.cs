/*
 * Creates, deletes and merges person rows in the Relatives table using Dapper over SQLite. Each
 * operation runs inside a DormedexDatabase.WriteAsync callback, and its writes share one
 * transaction. Delete first refuses any person still referenced from Profiles, then clears
 * dependent rows through DeleteChildRowsAsync before removing the person. Merge snapshots the
 * merged row, moves every reference to the survivor, drops rows that now compare the survivor with
 * itself, writes a MergeProvenance record and finally deletes the merged row.
 */
using System.Text.Json;
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>Dapper implementation of <see cref="IPersonAdminRepository"/>.</summary>
public sealed class PersonAdminRepository : IPersonAdminRepository
{
    private readonly DormedexDatabase _db;
    /// <summary>
    /// Used only to stamp MergedDate on provenance rows.
    /// </summary>
    private readonly IDormedexClock   _clock;

    public PersonAdminRepository(DormedexDatabase db, IDormedexClock clock)
    {
        _db    = db;
        _clock = clock;
    }

    public Task<long> CreatePersonAsync(long profileId, string name, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            // The transaction is disposed in the finally block. If an exception skips CommitAsync,
            // disposing the uncommitted transaction rolls it back, so the person row and its
            // profile link are saved together or not at all.
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                const string insertPerson = """
                    INSERT INTO Relatives (RelativeName, IsTreeAncestor, PersonGuid)
                    VALUES (@name, 0, @guid);
                    SELECT last_insert_rowid();
                    """;
                // last_insert_rowid() runs in the same batch on the same connection, so it returns
                // the Id of the row just inserted.
                var newId = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(insertPerson,
                        new { name, guid = System.Guid.NewGuid().ToString() },
                        transaction: tx, cancellationToken: ct));

                // The new person is tied to the profile with Side '?' and an empty Relationship.
                const string insertLink = """
                    INSERT INTO ProfileToRelative (ProfileId, RelativeId, Side, Relationship)
                    VALUES (@profileId, @id, '?', '')
                    """;
                await conn.ExecuteAsync(new CommandDefinition(insertLink,
                    new { profileId, id = newId }, transaction: tx, cancellationToken: ct));

                await tx.CommitAsync(ct);
                return newId;
            }
            finally { await tx.DisposeAsync(); }
        }, ct);

    public Task<bool> DeletePersonAsync(long relativeId, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            // Any person that a Profiles row points to is kept. The method returns false and
            // writes nothing. This check runs before the transaction begins.
            const string checkProbandSql = "SELECT COUNT(*) FROM Profiles WHERE RelativeId = @relativeId";
            var probandRows = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(checkProbandSql, new { relativeId }, cancellationToken: ct));
            if (probandRows > 0) return false;

            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                // Dependent rows are removed first, so no table still holds this id when the
                // Relatives row is deleted.
                await DeleteChildRowsAsync(conn, tx, relativeId, ct);

                const string deletePerson = "DELETE FROM Relatives WHERE Id = @relativeId";
                await conn.ExecuteAsync(new CommandDefinition(
                    deletePerson, new { relativeId }, transaction: tx, cancellationToken: ct));

                await tx.CommitAsync(ct);
                // The number of deleted rows is not checked, so true is returned even when no
                // Relatives row had this id.
                return true;
            }
            finally { await tx.DisposeAsync(); }
        }, ct);

    /// <summary>
    /// Moves every reference from mergedId to survivorId, records a provenance row, then deletes
    /// the merged person. Returns the survivor id. All steps share one transaction, so a failure
    /// leaves both persons untouched.
    /// </summary>
    public Task<long> MergePersonsAsync(long survivorId, long mergedId, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            // Without this guard, merging a person into themselves would leave the reassignments
            // with nothing to do. The later steps would then delete all of that person's profile
            // links and the person row itself.
            if (survivorId == mergedId)
                throw new System.ArgumentException("Cannot merge a person into themselves.");

            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                const string snapshotSql = "SELECT * FROM Relatives WHERE Id = @mergedId";
                // The snapshot is read inside the transaction. A missing merged person throws
                // before anything has been written.
                var merged = await conn.QuerySingleOrDefaultAsync(
                    new CommandDefinition(snapshotSql, new { mergedId }, transaction: tx, cancellationToken: ct))
                    ?? throw new System.InvalidOperationException($"Person {mergedId} not found.");

                // Capture snapshot BEFORE any changes.
                var snapshot  = JsonSerializer.Serialize(
                                    (System.Collections.Generic.IDictionary<string, object>)merged);
                // Dapper's dynamic rows implement IDictionary<string, object>. mergedGuid is null
                // when the column is absent or its value is not a string.
                var mergedGuid = ((System.Collections.Generic.IDictionary<string, object>)merged)
                                   .TryGetValue("PersonGuid", out var guidObj)
                               ? guidObj as string : null;

                var args = new { survivorId, mergedId };

                // Reassign FKs.
                const string reassign = """
                    UPDATE Profiles         SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE MatchKeys        SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE ProfileToRelative SET RelativeId = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE ProfileToMatches SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE RelativeNotes    SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE RelativeLinks    SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE Ahnentafels      SET RelativeId  = @survivorId WHERE RelativeId  = @mergedId;
                    UPDATE Matches SET RelativeId1 = @survivorId WHERE RelativeId1 = @mergedId;
                    UPDATE Matches SET RelativeId2 = @survivorId WHERE RelativeId2 = @mergedId;
                    UPDATE ICWs    SET RelativeId1 = @survivorId WHERE RelativeId1 = @mergedId;
                    UPDATE ICWs    SET RelativeId2 = @survivorId WHERE RelativeId2 = @mergedId;
                    """;
                // Matches and ICWs are updated one column at a time, so a row is reassigned
                // whichever slot holds the merged id. A row that paired the survivor with the
                // merged person ends up pairing the survivor with itself.
                await conn.ExecuteAsync(new CommandDefinition(reassign, args, transaction: tx, cancellationToken: ct));

                // Delete self-comparisons after reassignment.
                const string deleteSelfComparisons = """
                    DELETE FROM Matches WHERE RelativeId1 = RelativeId2;
                    DELETE FROM ICWs    WHERE RelativeId1 = RelativeId2;
                    """;
                // Example: merging person 9 into person 5 turns a Matches row (5, 9) into (5, 5).
                // That row is then removed here.
                await conn.ExecuteAsync(new CommandDefinition(
                    deleteSelfComparisons, transaction: tx, cancellationToken: ct));

                // When both persons were linked to the same profile, the UNIQUE (ProfileId,
                // RelativeId) ON CONFLICT IGNORE leaves the merged person's link where it was; the
                // survivor's link is kept and that leftover row is removed.
                const string deleteDupeLinks = """
                    DELETE FROM ProfileToRelative WHERE RelativeId = @mergedId
                    """;
                await conn.ExecuteAsync(new CommandDefinition(
                    deleteDupeLinks, new { mergedId }, transaction: tx, cancellationToken: ct));

                // Write provenance (IsUndone = 0).
                const string insertProvenance = """
                    INSERT INTO MergeProvenance
                        (SurvivorPersonId, MergedPersonId, MergedPersonGuid, MergedSnapshot, Method, MergedDate, IsUndone)
                    VALUES (@survivorId, @mergedId, @mergedGuid, @snapshot, 'manual', @date, 0);
                    SELECT last_insert_rowid();
                    """;
                const string deleteOrphan = "DELETE FROM Relatives WHERE Id = @mergedId";
                // The snapshot and GUID captured before any change keep the merged person's
                // original data in the provenance row. The row is written with Method 'manual' and
                // IsUndone 0.
                await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(insertProvenance,
                        new { survivorId, mergedId, mergedGuid, snapshot, date = _clock.Stamp() },
                        transaction: tx, cancellationToken: ct));
                // The merged row is deleted last, once no reassigned table refers to it.
                await conn.ExecuteAsync(new CommandDefinition(
                    deleteOrphan, new { mergedId }, transaction: tx, cancellationToken: ct));

                // Reaching this commit is the only way the merge persists. Any earlier exception
                // leaves both persons as they were once the transaction is disposed.
                await tx.CommitAsync(ct);
                return survivorId;
            }
            finally { await tx.DisposeAsync(); }
        }, ct);

    /// <summary>
    /// Runs inside the caller's transaction, so a failure here rolls back with the rest of the
    /// delete. Profiles rows are not touched, because the caller has already refused persons
    /// referenced there.
    /// </summary>
    private static async Task DeleteChildRowsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn, System.Data.Common.DbTransaction tx,
        long relativeId, CancellationToken ct)
    {
        // For Matches and ICWs, a row is removed when the person appears in either slot, not only
        // the first.
        const string sql = """
            DELETE FROM ProfileToMatches WHERE RelativeId = @relativeId;
            DELETE FROM Matches WHERE RelativeId1 = @relativeId OR RelativeId2 = @relativeId;
            DELETE FROM ICWs    WHERE RelativeId1 = @relativeId OR RelativeId2 = @relativeId;
            DELETE FROM ProfileToRelative WHERE RelativeId = @relativeId;
            DELETE FROM MatchKeys   WHERE RelativeId = @relativeId;
            DELETE FROM Ahnentafels WHERE RelativeId = @relativeId;
            DELETE FROM RelativeLinks WHERE RelativeId = @relativeId;
            DELETE FROM RelativeNotes WHERE RelativeId = @relativeId;
            """;
        await conn.ExecuteAsync(new CommandDefinition(
            sql, new { relativeId }, transaction: tx, cancellationToken: ct));
    }
}
