/*
 * Runs maintenance jobs against a SQLite database: it rebuilds family group names for every tree a
 * profile reaches, reports summary counts, deletes rows left pointing at missing relatives, and
 * compacts the file. Each job runs inside db.ReadAsync or db.WriteAsync, which supplies the
 * connection. The multi-row write jobs wrap their statements in an explicit transaction, so an
 * exception before commit disposes it uncommitted and the tables keep their prior contents.
 * RecomputeFamilyGroupsAsync backs up the database, loads and groups rows in memory, computes
 * names, and then writes assignments and new palette colors in a single transaction.
 */
using Dapper;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>SQL-backed database maintenance operations.</summary>
public sealed class MaintenanceRepository(DormedexDatabase db) : IMaintenanceRepository
{
    // The family color palette. Group names already present in GroupColors
    // keep their color; new group names take the next palette entry
    // round-robin.
    private static readonly string[] GroupPalette =
    [
        "&h6600CC", "&hE5571D", "&h353A90", "&h336600", "&hCC0000",
        "&h00B1AE", "&hF189AF", "&h5FBD47", "&hE2007F", "&hEE9C00",
    ];

    /// <summary>
    /// Rebuilds <see cref="AhnentafelEntry.GroupName"/> for every tree the
    /// profile touches.
    /// </summary>
    public async Task<int> RecomputeFamilyGroupsAsync(
        long profileId, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report("Backing up database…");
        await db.BackupAsync(ct);

        return await db.WriteAsync(async conn =>
        {
            // If the profile is missing or has no relative, ownerId is null, the lifted comparison
            // below never matches, and no GroupColors rows are added.
            long? ownerId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT RelativeId FROM Profiles WHERE Id = @profileId",
                new { profileId }, cancellationToken: ct));

            progress?.Report("Loading ancestor trees…");
            // The trees are the profile's linked relatives plus its own relative, and UNION
            // removes duplicates. The ORDER BY hands each tree's entries over in ascending Seq
            // order.
            IEnumerable<dynamic> rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT a.RelativeId, a.Seq, a.StdSurname, a.Name
                FROM Ahnentafels a
                WHERE a.RelativeId IN (
                    SELECT RelativeId FROM ProfileToRelative WHERE ProfileId = @profileId
                    UNION SELECT RelativeId FROM Profiles WHERE Id = @profileId
                )
                ORDER BY a.RelativeId, a.Seq
                """, new { profileId }, cancellationToken: ct));

            // Rows are bucketed by RelativeId, so each tree's group assignment is computed
            // independently of the others.
            var trees = new Dictionary<long, List<AhnentafelSurnameEntry>>();
            foreach (dynamic r in rows)
            {
                long rid = (long)r.RelativeId;
                if (!trees.TryGetValue(rid, out var list))
                {
                    list = [];
                    trees[rid] = list;
                }
                list.Add(new AhnentafelSurnameEntry(
                    (long)r.Seq, (string)r.StdSurname, (string)r.Name));
            }

            progress?.Report($"Computing family groups for {trees.Count:N0} trees…");
            var updates = new List<(long RelativeId, long Seq, string GroupName)>();
            // Counts names case-insensitively across all trees, so "Smith" in one tree and "SMITH"
            // in another count once; empty names are excluded.
            var distinctGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ownerGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach ((long relativeId, List<AhnentafelSurnameEntry> entries) in trees)
            {
                IReadOnlyDictionary<long, string> groups =
                    FamilyGroupAssignment.ComputeGroupNames(entries, true);
                // Every returned entry is written, including empty names, so stale GroupName
                // values are overwritten rather than left behind.
                foreach ((long seq, string groupName) in groups)
                {
                    updates.Add((relativeId, seq, groupName));
                    if (groupName.Length > 0) distinctGroups.Add(groupName);
                }
                if (relativeId == ownerId)
                {
                    // Seed the palette below so the owner's own colors render
                    // as intended (the palette skips names that exist).
                    foreach (string g in groups.Values)
                        if (g.Length > 0) ownerGroups.Add(g);
                }
            }

            // The transaction starts only after all computation is done, so the write lock is held
            // just for the updates and inserts.
            SqliteTransaction tx =
                (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            try
            {
                progress?.Report($"Writing {updates.Count:N0} assignments…");
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "UPDATE Ahnentafels SET GroupName = $g WHERE RelativeId = $r AND Seq = $s";
                    SqliteParameter pG = cmd.CreateParameter(); pG.ParameterName = "$g"; cmd.Parameters.Add(pG);
                    SqliteParameter pR = cmd.CreateParameter(); pR.ParameterName = "$r"; cmd.Parameters.Add(pR);
                    SqliteParameter pS = cmd.CreateParameter(); pS.ParameterName = "$s"; cmd.Parameters.Add(pS);
                    // One prepared statement is reused for every row, with only the three
                    // parameter values changing per update.
                    cmd.Prepare();
                    int n = 0;
                    foreach ((long relativeId, long seq, string groupName) in updates)
                    {
                        pG.Value = groupName; pR.Value = relativeId; pS.Value = seq;
                        cmd.ExecuteNonQuery();
                        // ExecuteNonQuery takes no token, so cancellation is polled by hand;
                        // masking with 0x3FFF (16383) checks once every 16,384 rows. A throw here
                        // reaches the finally without a commit.
                        if ((++n & 0x3FFF) == 0) ct.ThrowIfCancellationRequested();
                    }
                }

                // GroupColors is only ever added to — never deleted.
                HashSet<string> existing = (await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT GroupName FROM GroupColors WHERE GroupName IS NOT NULL",
                    transaction: tx, cancellationToken: ct))).ToHashSet(
                    StringComparer.OrdinalIgnoreCase);
                // Sorting gives a repeatable order, so the same set of missing names always
                // receives the same colors.
                List<string> missing = ownerGroups
                    .Where(g => !existing.Contains(g))
                    .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (missing.Count > 0)
                {
                    await using var insert = conn.CreateCommand();
                    insert.Transaction = tx;
                    insert.CommandText =
                        "INSERT INTO GroupColors (GroupName, ColorMe) VALUES ($g, $c)";
                    SqliteParameter pG = insert.CreateParameter(); pG.ParameterName = "$g"; insert.Parameters.Add(pG);
                    SqliteParameter pC = insert.CreateParameter(); pC.ParameterName = "$c"; insert.Parameters.Add(pC);
                    insert.Prepare();
                    for (int i = 0; i < missing.Count; i++)
                    {
                        pG.Value = missing[i];
                        // The palette position goes on from the groups already colored, so new
                        // groups take the next colors round-robin instead of repeating the first.
                        pC.Value = GroupPalette[(existing.Count + i) % GroupPalette.Length];
                        insert.ExecuteNonQuery();
                    }
                }

                // Updates and color inserts commit together; a failure in either leaves both
                // unapplied.
                await tx.CommitAsync(ct);
                progress?.Report(
                    $"Done — {distinctGroups.Count:N0} family groups assigned.");
                // The result is the number of distinct non-empty group names, not the number of
                // rows updated.
                return distinctGroups.Count;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }, ct);
    }

    public Task<DatabaseInfo> GetInfoAsync(CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // Scalar subqueries return every figure in one row; Version comes from whichever
            // Settings row SQLite returns first.
            dynamic c = await conn.QuerySingleAsync("""
                SELECT
                  (SELECT Version FROM Settings LIMIT 1) AS Version,
                  (SELECT COUNT(*) FROM Relatives) AS People,
                  (SELECT COUNT(*) FROM Matches) AS Matches,
                  (SELECT COUNT(*) FROM ICWs) AS Icws
                """);
            // The size is read from the file on disk, separately from the query above.
            long fileSize = new FileInfo(db.FilePath).Length;
            return new DatabaseInfo(db.FilePath, (long)c.Version, fileSize,
                (long)c.People, (long)c.Matches, (long)c.Icws);
        }, ct);

    /// <summary>
    /// Deletes every row referencing a relative that no longer exists, across
    /// all dependent tables.
    /// </summary>
    public Task<long> RemoveOrphansAsync(CancellationToken ct = default) =>
        db.WriteAsync(async conn =>
        {
            // Every statement checks only against Relatives, so their order does not change the
            // result. Matches and ICWs rows go when either of their two relatives is missing.
            string[] statements =
            [
                """DELETE FROM Matches WHERE RelativeId1 NOT IN (SELECT Id FROM Relatives) OR RelativeId2 NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM ICWs WHERE RelativeId1 NOT IN (SELECT Id FROM Relatives) OR RelativeId2 NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM ProfileToRelative WHERE RelativeId NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM MatchKeys WHERE RelativeId NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM RelativeNotes WHERE RelativeId NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM RelativeLinks WHERE RelativeId NOT IN (SELECT Id FROM Relatives)""",
                """DELETE FROM Ahnentafels WHERE RelativeId NOT IN (SELECT Id FROM Relatives)""",
            ];
            // Sums the affected-row counts across all seven tables into one total.
            long total = 0;
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                foreach (string sql in statements)
                    total += await conn.ExecuteAsync(new CommandDefinition(
                        sql, transaction: tx, cancellationToken: ct));
                // A single commit means either all seven tables are cleaned or, on failure, none
                // are.
                await tx.CommitAsync(ct);
                return total;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }, ct);

    /// <summary>
    /// Compacts the file (VACUUM), returning the bytes reclaimed.
    /// </summary>
    public Task<long> VacuumAsync(CancellationToken ct = default) =>
        db.WriteAsync(async conn =>
        {
            // VACUUM is issued without an explicit transaction, since SQLite does not allow it
            // inside one.
            long before = new FileInfo(db.FilePath).Length;
            await conn.ExecuteAsync(new CommandDefinition(
                "VACUUM", cancellationToken: ct));
            long after = new FileInfo(db.FilePath).Length;
            // Clamped at zero, so a file that stays the same size or grows reports 0 bytes
            // reclaimed.
            return Math.Max(0, before - after);
        }, ct);
}
