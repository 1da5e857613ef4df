using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Profile management: the Profiles table (look-ups), its per-profile kit
/// keys, delete with cascade, reorder, and import history.
/// </summary>
public sealed class ProfileRepository : IProfileRepository
{
    /// Profile-scoped tables keyed by ProfileId, cleared by the cascade delete.
    private static readonly string[] ProfileScopedTables =
    {
        "Gaps", "FalsePositiveSegments", "ImportList", "ProfileToMatches",
        "ProfileToRelative", "RelativeLinks", "Segments", "Narratives",
        "DocumentPointers", "WorkingDocuments", "AncestorHub"
    };

    private DormedexDatabase _db;
    public ProfileRepository(DormedexDatabase db) => _db = db;

    public Task<IReadOnlyList<DormedexProfile>> GetAllAsync(CancellationToken ct = default) =>
        _db.ReadAsync(async conn => (IReadOnlyList<DormedexProfile>)(await conn.QueryAsync(new CommandDefinition(
            """
            SELECT Id, Name, ProfileInitials, Comments, ProfileOrder, RelativeId, ImportExistingOnly
            FROM Profiles
            ORDER BY ProfileOrder, Name
            """, cancellationToken: ct))).Select(MapProfile).ToList(), ct);

    public Task<DormedexProfile?> GetByIdAsync(long id, CancellationToken ct = default) =>
        _db.ReadAsync<DormedexProfile?>(async conn =>
        {
            var r = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
                """
                SELECT Id, Name, ProfileInitials, Comments, ProfileOrder, RelativeId, ImportExistingOnly
                FROM Profiles WHERE Id = @id
                """, new { id }, cancellationToken: ct));
            // A missing id gives null rather than throwing.
            return r is null ? null : MapProfile(r);
        }, ct);

    public Task<long> CreateAsync(ProfileEdit edit, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // MAX returns NULL on an empty table, so the first profile gets order 1; otherwise it
            // goes one past the current last, e.g. 4 when the highest is 3.
            var order = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT MAX(ProfileOrder) FROM Profiles", cancellationToken: ct)) ?? 0) + 1;
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO Profiles (Name, ProfileInitials, Comments, ProfileOrder, ImportExistingOnly)
                VALUES (@Name, @Initials, @Comments, @order, @existing)
                """, new
                {
                    edit.Name, edit.Initials, edit.Comments, order,
                    existing = edit.ImportExistingOnly ? 1 : 0
                }, cancellationToken: ct));
            // last_insert_rowid is per connection, so it must run on the same connection as the
            // INSERT, before any other insert.
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT last_insert_rowid()", cancellationToken: ct));
        }, ct);

    public Task UpdateAsync(long id, ProfileEdit edit, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE Profiles SET Name = @Name, ProfileInitials = @Initials, Comments = @Comments,
                    ImportExistingOnly = @existing WHERE Id = @id
                """, new
                {
                    id, edit.Name, edit.Initials, edit.Comments,
                    existing = edit.ImportExistingOnly ? 1 : 0
                }, cancellationToken: ct));
            // WriteAsync needs a result, so 0 stands in for none.
            return 0;
        }, ct);

    /// <summary>Cascade delete — a backup is taken first.</summary>
    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        // The backup is awaited before the write starts, so a failed backup throws and no row is
        // deleted.
        await _db.BackupAsync(ct);
        await _db.WriteAsync(async conn =>
        {
            // Without the transaction a cancellation or error part-way through would leave a
            // profile with only some of its scoped rows removed.
            await using var tx = await conn.BeginTransactionAsync(ct);
            foreach (var table in ProfileScopedTables)
            {
                // The table name comes only from the fixed ProfileScopedTables list, never from
                // input; only the id is bound. Every listed table must have a ProfileId column or
                // the transaction fails and nothing is deleted.
                await conn.ExecuteAsync(new CommandDefinition(
                    $"DELETE FROM {table} WHERE ProfileId = @id", new { id },
                    transaction: tx, cancellationToken: ct));
            }
            // The profile row goes last, inside the same transaction, so a failure in any scoped
            // table leaves the profile and all its rows in place.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Profiles WHERE Id = @id", new { id },
                transaction: tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return 0;
        }, ct);
    }

    public Task ReorderAsync(IReadOnlyList<long> orderedIds, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Orders are rewritten as 1..n in list position, so ids {7, 3, 9} get 1, 2, 3.
            // Profiles not in the list keep their old order and may share a number with a listed
            // one; unknown ids update nothing.
            for (var i = 0; i < orderedIds.Count; i++)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE Profiles SET ProfileOrder = @order WHERE Id = @id",
                    new { order = i + 1, id = orderedIds[i] },
                    transaction: tx, cancellationToken: ct));
            }
            await tx.CommitAsync(ct);
            return 0;
        }, ct);

    public Task<IReadOnlyList<ImportHistoryRow>> GetImportHistoryAsync(
        long profileId, CancellationToken ct = default) =>
        _db.ReadAsync(async conn => (IReadOnlyList<ImportHistoryRow>)(await conn.QueryAsync(
            new CommandDefinition("""
                SELECT Id, TemplateName, ImportDate, Added, ElapsedTime FROM ImportList
                WHERE ProfileId = @profileId ORDER BY ImportDate DESC
                """, new { profileId }, cancellationToken: ct)))
            .Select(r => new ImportHistoryRow(
                (long)r.Id, (string)(r.TemplateName ?? ""), (string)(r.ImportDate ?? ""),
                (int)((long?)r.Added ?? 0), (int)((long?)r.ElapsedTime ?? 0))).ToList(), ct);

    /// <summary>
    /// Profiles without a RelativeId match no rows and yield an empty list.
    /// </summary>
    public Task<IReadOnlyList<KitKey>> GetKitKeysAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync(async conn => (IReadOnlyList<KitKey>)(await conn.QueryAsync(
            new CommandDefinition("""
                SELECT mk.Id, mk.MatchSource, mk.MatchKey, mk.MatchName, mk.isPrimaryKey
                FROM MatchKeys mk
                JOIN Profiles p ON p.RelativeId = mk.RelativeId
                WHERE p.Id = @profileId
                ORDER BY mk.MatchSource
                """, new { profileId }, cancellationToken: ct)))
            .Select(r => new KitKey(
                (long)r.Id, SqlConvert.Int(r.MatchSource), (string)(r.MatchKey ?? ""),
                (string)r.MatchName, ToBool(r.isPrimaryKey))).ToList(), ct);

    public Task<bool> AddKitKeyAsync(
        long profileId, int source, string key, string matchName, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // Kit keys hang off the profile's RelativeId, not its Id; a missing profile or a null
            // RelativeId both read as null here.
            var rid = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT RelativeId FROM Profiles WHERE Id = @profileId",
                new { profileId }, cancellationToken: ct));
            // Returns false, inserting nothing, when the profile has no linked relative.
            if (rid is not { } relativeId)
            {
                return false;
            }
            // New keys are never primary; SetPrimaryKitKeyAsync promotes one.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
                VALUES (@source, @key, @matchName, @rid, 0)
                """, new { source, key, matchName, rid = relativeId },
                cancellationToken: ct));
            return true;
        }, ct);

    public Task UpdateKitKeyAsync(
        long id, int source, string key, string matchName, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE MatchKeys SET MatchSource = @source, MatchKey = @key, MatchName = @matchName
                WHERE Id = @id
                """, new { id, source, key, matchName }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task SetPrimaryKitKeyAsync(long profileId, long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            var rid = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT RelativeId FROM Profiles WHERE Id = @profileId",
                new { profileId }, cancellationToken: ct));
            if (rid is not { } relativeId)
            {
                return 0;
            }
            // Clearing and then setting runs without a transaction, so a failure between the two
            // leaves the relative with no primary key. An id belonging to another relative is
            // still set to primary, while this relative's keys stay cleared.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE MatchKeys SET isPrimaryKey = 0 WHERE RelativeId = @r", new { r = relativeId },
                cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE MatchKeys SET isPrimaryKey = 1 WHERE Id = @id", new { id }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task DeleteKitKeyAsync(long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM MatchKeys WHERE Id = @id", new { id }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task DeleteImportHistoryAsync(long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM ImportList WHERE Id = @id", new { id }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task<DatabaseSummary> GetSummaryAsync(CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            // All counts come from one statement, so they are read together in a single query.
            var r = await conn.QuerySingleAsync(new CommandDefinition(
                """
                SELECT
                  (SELECT COUNT(*) FROM Profiles)                                              AS ProfileCount,
                  (SELECT COUNT(*) FROM Person WHERE IsTreeAncestor IS NULL OR IsTreeAncestor=0) AS TesterCount,
                  (SELECT COUNT(*) FROM Person WHERE IsTreeAncestor=1)                         AS TreeAncestorCount,
                  (SELECT COUNT(*) FROM ProfileToRelative)                                     AS MatchListRowCount,
                  (SELECT COUNT(*) FROM Matches)                                               AS SegmentMatchCount,
                  (SELECT COUNT(*) FROM ICWs)                                                  AS IcwCount,
                  (SELECT COUNT(*) FROM Ahnentafels)                                           AS AhnentafelRowCount
                """, cancellationToken: ct));
            return new DatabaseSummary(
                r.ProfileCount, r.TesterCount, r.TreeAncestorCount,
                r.MatchListRowCount, r.SegmentMatchCount, r.IcwCount,
                r.AhnentafelRowCount);
        }, ct);

    /// <summary>
    /// A null Name becomes an empty string; the other nullable columns pass through as null.
    /// </summary>
    private static DormedexProfile MapProfile(dynamic row) => new(
        (long)row.Id, (string)(row.Name ?? ""), (string?)row.ProfileInitials, (string?)row.Comments,
        (long?)row.ProfileOrder, (long?)row.RelativeId, ToBool(row.ImportExistingOnly));

    /// <summary>
    /// Boolean columns may come back as integers, text or other types; "1" and "true" in any case
    /// are true, null is false, and unrecognized text makes Convert throw.
    /// </summary>
    internal static bool ToBool(object? value) => value switch
    {
        null => false,
        long l => l != 0,
        string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
        _ => Convert.ToBoolean(value)
    };
}
