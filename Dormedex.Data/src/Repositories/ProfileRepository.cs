/*
 * Stores and reads profile records in a SQLite database through Dapper, along with their display
 * order, the match keys of the relative each profile is linked to, the profile's import history
 * and whole-database row counts. Each public method hands a lambda to the shared DormedexDatabase:
 * ReadAsync for queries, and WriteAsync or WriteInTransactionAsync for changes. The cancellation
 * token goes both to that wrapper and to each Dapper command. Match keys are keyed by RelativeId
 * rather than ProfileId, so the kit-key methods first resolve a profile to its RelativeId. Rows
 * come back as Dapper dynamic objects and are mapped by hand, with ToBool normalising stored flag
 * values.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories
{
    public sealed class ProfileRepository : IProfileRepository
    {
        // Tables whose rows are scoped by ProfileId — deleted with a profile.
        private static readonly string[] ProfileScopedTables =
        {
            "Gaps", "FalsePositiveSegments", "ImportList", "ProfileToMatches",
            "ProfileToRelative", "RelativeLinks", "Segments", "Narratives",
            "DocumentPointers", "WorkingDocuments", "AncestorHub",
        };

        /// <summary>
        /// All database access goes through this instance, never through a connection held by the
        /// repository.
        /// </summary>
        private DormedexDatabase _db;

        public ProfileRepository(DormedexDatabase db) { _db = db; }

        public Task<IReadOnlyList<DormedexProfile>> GetAllAsync(CancellationToken ct = default)
            => _db.ReadAsync(async conn =>
            {
                // Sorting by Name after ProfileOrder keeps the result stable when several profiles
                // share an order value or have none.
                const string sql = """
                    SELECT Id, Name, ProfileInitials, Comments, ProfileOrder, RelativeId, ImportExistingOnly
                    FROM Profiles
                    ORDER BY ProfileOrder, Name
                    """;
                return (IReadOnlyList<DormedexProfile>)(await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct)))
                    .Select(MapProfile).ToList();
            }, ct);

        /// <summary>
        /// Returns null when no profile has this id.
        /// </summary>
        public Task<DormedexProfile?> GetByIdAsync(long id, CancellationToken ct = default)
            => _db.ReadAsync<DormedexProfile?>(async conn =>
            {
                const string sql = """
                    SELECT Id, Name, ProfileInitials, Comments, ProfileOrder, RelativeId, ImportExistingOnly
                    FROM Profiles WHERE Id = @id
                    """;
                // Dapper yields null here when the query returns no row, which the next line maps
                // to a null profile.
                var row = await conn.QuerySingleOrDefaultAsync(
                    new CommandDefinition(sql, new { id }, cancellationToken: ct));
                return row is null ? null : MapProfile(row);
            }, ct);

        /// <summary>
        /// Appends the new profile after all others and returns its row id. RelativeId is not set
        /// here, so a new profile starts with no match keys.
        /// </summary>
        public Task<long> CreateAsync(ProfileEdit edit, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                // MAX over an empty table is NULL, which becomes 0, so the first profile gets
                // order 1. If the current maximum is 4, the new profile gets 5.
                long order = await conn.ExecuteScalarAsync<long?>(
                    new CommandDefinition("SELECT MAX(ProfileOrder) FROM Profiles", cancellationToken: ct)) ?? 0;
                order += 1;
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO Profiles (Name, ProfileInitials, Comments, ProfileOrder, ImportExistingOnly)
                    VALUES (@Name, @Initials, @Comments, @order, @existing)
                    """,
                    new { edit.Name, edit.Initials, edit.Comments, order, existing = edit.ImportExistingOnly ? 1 : 0 },
                    cancellationToken: ct));
                // last_insert_rowid is per connection, so it must run on this same connection
                // right after the INSERT to return the new profile's Id.
                return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT last_insert_rowid()", cancellationToken: ct));
            }, ct);

        /// <summary>
        /// Rewrites only the editable fields. ProfileOrder and RelativeId keep their stored values.
        /// </summary>
        public Task UpdateAsync(long id, ProfileEdit edit, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                const string sql = """
                    UPDATE Profiles SET Name = @Name, ProfileInitials = @Initials, Comments = @Comments,
                        ImportExistingOnly = @existing WHERE Id = @id
                    """;
                await conn.ExecuteAsync(new CommandDefinition(sql,
                    new { id, edit.Name, edit.Initials, edit.Comments,
                        existing = edit.ImportExistingOnly ? 1 : 0 }, cancellationToken: ct));
                return 0;
            }, ct);

        /// <summary>
        /// The backup runs first and is awaited, so a copy of the data exists before any profile
        /// rows are removed.
        /// </summary>
        public async Task DeleteAsync(long id, CancellationToken ct = default)
        {
            await _db.BackupAsync(ct);
            await _db.WriteAsync(async conn =>
            {
                // The profile-scoped deletes and the profile delete share this transaction. If any
                // step throws before CommitAsync, disposing the uncommitted transaction rolls
                // everything back.
                await using var tx = await conn.BeginTransactionAsync(ct);
                foreach (var table in ProfileScopedTables)
                {
                    // Table names can't be parameterized; they're a fixed allow-list.
                    await conn.ExecuteAsync(new CommandDefinition(
                        $"DELETE FROM {table} WHERE ProfileId = @id", new { id }, tx, cancellationToken: ct));
                }
                // The Profiles row is removed only after every scoped table has been cleared for
                // this id.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM Profiles WHERE Id = @id", new { id }, tx, cancellationToken: ct));
                await tx.CommitAsync(ct);
                return 0;
            }, ct);
        }

        /// <summary>
        /// Gives each listed profile its 1-based position as ProfileOrder. For example, [7, 3, 9]
        /// sets profile 7 to 1, profile 3 to 2 and profile 9 to 3. Profiles missing from the list
        /// keep their old order. If an id appears twice, its later position wins.
        /// </summary>
        public Task ReorderAsync(IReadOnlyList<long> orderedIds, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                await using var tx = await conn.BeginTransactionAsync(ct);
                // An empty list runs no updates and commits an empty transaction.
                for (int i = 0; i < orderedIds.Count; i++)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE Profiles SET ProfileOrder = @order WHERE Id = @id",
                        new { order = i + 1, id = orderedIds[i] }, tx, cancellationToken: ct));
                }
                await tx.CommitAsync(ct);
                return 0;
            }, ct);

        public Task<IReadOnlyList<ImportHistoryRow>> GetImportHistoryAsync(long profileId,
            CancellationToken ct = default)
            => _db.ReadAsync(async conn =>
            {
                // ImportDate is selected and cast as text, so the DESC sort follows string order.
                const string sql = """
                    SELECT Id, TemplateName, ImportDate, Added, ElapsedTime FROM ImportList
                    WHERE ProfileId = @profileId ORDER BY ImportDate DESC
                    """;
                // NULL columns become an empty string or 0. Added and ElapsedTime are read as
                // nullable longs before being narrowed to int.
                return (IReadOnlyList<ImportHistoryRow>)(await conn.QueryAsync(
                    new CommandDefinition(sql, new { profileId }, cancellationToken: ct))).Select(r =>
                    new ImportHistoryRow((long)r.Id, (string)r.TemplateName ?? "",
                        (string)r.ImportDate ?? "", (int)((long?)r.Added ?? 0), (int)((long?)r.ElapsedTime ?? 0))).ToList();
            }, ct);

        public Task<IReadOnlyList<KitKey>> GetKitKeysAsync(long profileId, CancellationToken ct = default)
            => _db.ReadAsync(async conn =>
            {
                // The join means a profile whose RelativeId is NULL matches no keys and yields an
                // empty list.
                const string sql = """
                    SELECT mk.Id, mk.MatchSource, mk.MatchKey, mk.MatchName, mk.isPrimaryKey
                    FROM MatchKeys mk
                    JOIN Profiles p ON p.RelativeId = mk.RelativeId
                    WHERE p.Id = @profileId
                    ORDER BY mk.MatchSource
                    """;
                var rows = await conn.QueryAsync(new CommandDefinition(sql, new { profileId }, cancellationToken: ct));
                return (IReadOnlyList<KitKey>)rows.Select(r => new KitKey(
                    (long)r.Id, SqlConvert.Int(r.MatchSource), (string?)r.MatchKey ?? "", (string?)r.MatchName,
                    ToBool(r.isPrimaryKey))).ToList();
            }, ct);

        /// <summary>
        /// Returns false and inserts nothing when the profile does not exist or has no RelativeId.
        /// ExecuteScalarAsync gives null in both cases.
        /// </summary>
        public Task<bool> AddKitKeyAsync(long profileId, int source, string key, string? matchName,
            CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                long? relativeId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT RelativeId FROM Profiles WHERE Id = @profileId", new { profileId },
                    cancellationToken: ct));
                if (relativeId is null) return false;
                // A new key is always added with isPrimaryKey 0. SetPrimaryKitKeyAsync is the way
                // to promote it.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
                    VALUES (@source, @key, @matchName, @rid, 0)
                    """,
                    new { source, key, matchName, rid = relativeId.Value },
                    cancellationToken: ct));
                return true;
            }, ct);

        public Task UpdateKitKeyAsync(long id, int source, string key, string? matchName,
            CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE MatchKeys SET MatchSource = @source, MatchKey = @key, MatchName = @matchName
                    WHERE Id = @id
                    """,
                    new { id, source, key, matchName }, cancellationToken: ct));
                return 0;
            }, ct);

        /// <summary>
        /// Clears the primary flag on every key of the profile's relative, then sets it on the
        /// given key. The clear must come first, or the new primary would be reset along with the
        /// rest.
        /// </summary>
        public Task SetPrimaryKitKeyAsync(long profileId, long id, CancellationToken ct = default)
            => _db.WriteInTransactionAsync(async (conn, _) =>
            {
                long? relativeId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT RelativeId FROM Profiles WHERE Id = @profileId", new { profileId },
                    cancellationToken: ct));
                // With no relative found, neither update runs and every existing flag stays as it
                // was.
                if (relativeId is null) return 0;
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE MatchKeys SET isPrimaryKey = 0 WHERE RelativeId = @r", new { r = relativeId.Value },
                    cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE MatchKeys SET isPrimaryKey = 1 WHERE Id = @id", new { id },
                    cancellationToken: ct));
                return 0;
            }, ct: ct);

        /// <summary>
        /// Deletes one match key by its own Id. Other keys of the same relative, and their primary
        /// flags, are not changed.
        /// </summary>
        public Task DeleteKitKeyAsync(long id, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM MatchKeys WHERE Id = @id", new { id }, cancellationToken: ct));
                return 0;
            }, ct);

        /// <summary>
        /// elapsedMinutes is written to the ElapsedTime column, which GetImportHistoryAsync reads
        /// back as the same integer.
        /// </summary>
        public Task AddImportHistoryAsync(long profileId, string templateName, string importDate, int added,
            int elapsedMinutes, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO ImportList (ProfileId, TemplateName, ImportDate, Added, ElapsedTime)
                    VALUES (@profileId, @templateName, @importDate, @added, @elapsedMinutes)
                    """,
                    new { profileId, templateName, importDate, added, elapsedMinutes }, cancellationToken: ct));
                return 0;
            }, ct);

        public Task DeleteImportHistoryAsync(long id, CancellationToken ct = default)
            => _db.WriteAsync(async conn =>
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM ImportList WHERE Id = @id", new { id }, cancellationToken: ct));
                return 0;
            }, ct);

        public Task<DatabaseSummary> GetSummaryAsync(CancellationToken ct = default)
            => _db.ReadAsync(async conn =>
            {
                // One row of scalar subqueries gathers every count in a single round trip.
                // TesterCount treats a NULL IsTreeAncestor the same as 0, so between them the two
                // Relatives counts cover every row whose flag is NULL, 0 or 1.
                const string sql = """
                    SELECT
                      (SELECT COUNT(*) FROM Profiles)                                              AS ProfileCount,
                      (SELECT COUNT(*) FROM Relatives WHERE IsTreeAncestor IS NULL OR IsTreeAncestor=0) AS TesterCount,
                      (SELECT COUNT(*) FROM Relatives WHERE IsTreeAncestor=1)                         AS TreeAncestorCount,
                      (SELECT COUNT(*) FROM ProfileToRelative)                                     AS MatchListRowCount,
                      (SELECT COUNT(*) FROM Matches)                                               AS SegmentMatchCount,
                      (SELECT COUNT(*) FROM ICWs)                                                  AS IcwCount,
                      (SELECT COUNT(*) FROM Ahnentafels)                                           AS AhnentafelRowCount
                    """;
                // QuerySingleAsync fits here because a SELECT with no FROM clause always yields
                // exactly one row.
                var r = await conn.QuerySingleAsync(new CommandDefinition(sql, cancellationToken: ct));
                return new DatabaseSummary(r.ProfileCount, r.TesterCount, r.TreeAncestorCount,
                    r.MatchListRowCount, r.SegmentMatchCount, r.IcwCount, r.AhnentafelRowCount);
            }, ct);

        /// <summary>
        /// A NULL Name becomes an empty string. The other nullable columns pass through as null.
        /// </summary>
        private static DormedexProfile MapProfile(dynamic row) => new(
            Id: (long)row.Id,
            Name: (string?)row.Name ?? "",
            Initials: (string?)row.ProfileInitials,
            Comments: (string?)row.Comments,
            ProfileOrder: (long?)row.ProfileOrder,
            RelativeId: (long?)row.RelativeId,
            ImportExistingOnly: ToBool(row.ImportExistingOnly));

        /// <summary>
        /// SQLite integer columns come back as long, so 2L gives true and 0L gives false. Strings
        /// count as true only for "true" in any case or "1", so "TRUE" gives true while "0" and
        /// "yes" give false. Any other type goes to Convert.ToBoolean.
        /// </summary>
        internal static bool ToBool(object? value) => value switch
        {
            null => false,
            long l => l != 0,
            string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
            _ => Convert.ToBoolean(value),
        };
    }
}
