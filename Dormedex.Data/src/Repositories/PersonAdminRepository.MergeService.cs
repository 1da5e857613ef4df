using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Data.Merge;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Person create / merge / delete. Person rows are the <c>Relatives</c> table (<c>RelativeId</c> = person id).
/// </summary>
public sealed class PersonAdminRepository : IPersonAdminRepository {
    private readonly DormedexDatabase _db;
    /// <summary>
    /// Only handed on to each new PersonMergeService.
    /// </summary>
    private readonly IDormedexClock _clock;
    public PersonAdminRepository(DormedexDatabase db, IDormedexClock clock) { _db = db; _clock = clock; }

    /// <summary>Create a standalone person under the profile: a named <c>Relatives</c> row +
    /// an unknown-side <c>ProfileToRelative</c> link.</summary>
    public Task<long> CreatePersonAsync(long profileId, string name, CancellationToken ct = default)
        => _db.WriteAsync(async conn => {
            // Both inserts share one transaction. If the link insert throws, disposing without a
            // commit rolls back, so no person row is left without its profile link.
            await using var tx = await conn.BeginTransactionAsync(ct);
            // last_insert_rowid() runs in the same command on the same connection, so it returns
            // this row's RelativeId.
            var id = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "INSERT INTO Relatives (RelativeName, IsTreeAncestor, PersonGuid) VALUES (@name, 0, @guid); SELECT last_insert_rowid();",
                new { name, guid = Guid.NewGuid().ToString() }, cancellationToken: ct));
            // '?' marks the side as unknown, and the relationship stays empty.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO ProfileToRelative (ProfileId, RelativeId, Side, Relationship) VALUES (@profileId, @id, '?', '')",
                new { profileId, id }, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return id;
        }, ct);

    /// <summary>Delete a person through the merge service.</summary>
    public Task<bool> DeletePersonAsync(long relativeId, CancellationToken ct = default)
        => new PersonMergeService(_db, _clock).DeleteAsync(relativeId, ct);

    /// <summary>Merge <paramref name="mergedId"/> into <paramref name="survivorId"/> as a <c>"manual"</c> merge.</summary>
    public Task<long> MergePersonsAsync(long survivorId, long mergedId, CancellationToken ct = default)
        => new PersonMergeService(_db, _clock).MergeAsync(survivorId, mergedId, "manual", ct);
}
