using Dapper;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed class MaintenanceRepository : IMaintenanceRepository
{
    private readonly DormedexDatabase _db;

    // 10 distinct group colors.
    private static readonly string[] GroupPalette =
    {
        "&h6600CC", "&hE5571D", "&h353A90", "&h336600", "&hCC0000",
        "&h00B1AE", "&hF189AF", "&h5FBD47", "&hE2007F", "&hEE9C00",
    };

    public MaintenanceRepository(DormedexDatabase db) => _db = db;

    /// <summary>
    /// Backs up the database, then recomputes group labels for every ancestor tree linked to the
    /// profile, including the profile's own tree. Returns the count of distinct groups.
    /// </summary>
    public async Task<int> RecomputeFamilyGroupsAsync(
        long profileId, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The backup is taken before the write, so a copy exists from before any group labels are
        // overwritten.
        progress?.Report("Backing up database…");
        await _db.BackupAsync(ct);

        return await _db.WriteAsync(async conn =>
        {
            // Self's relative id (null if unset)
            var ownerId = await conn.ExecuteScalarAsync<long?>(
                new CommandDefinition("SELECT RelativeId FROM Profiles WHERE Id = @profileId",
                    new { profileId }, cancellationToken: ct));

            progress?.Report("Loading ancestor trees…");
            // Hydrate every relative that has an ahnentafel chain (tree owners + self).
            var groups = await conn.QueryAsync(
                new CommandDefinition(
                    @"SELECT a.RelativeId, a.Seq, a.StdSurname, a.Name
                      FROM Ahnentafels a
                      WHERE a.RelativeId IN (
                          SELECT RelativeId FROM ProfileToRelative WHERE ProfileId = @profileId
                          UNION SELECT RelativeId FROM Profiles WHERE Id = @profileId
                      )
                      ORDER BY a.RelativeId, a.Seq",
                    new { profileId }, cancellationToken: ct));

            var byPerson = new Dictionary<long, List<AhnentafelSurnameEntry>>();
            foreach (var row in groups)
            {
                long rid = (long)row.RelativeId;
                if (!byPerson.TryGetValue(rid, out var list))
                {
                    list = new List<AhnentafelSurnameEntry>();
                    byPerson[rid] = list;
                }
                list.Add(new AhnentafelSurnameEntry(
                    Seq: (long)row.Seq,
                    StdSurname: (string)row.StdSurname,
                    Name: (string)row.Name));
            }

            // ── Compute group names for every person ─────────────
            progress?.Report($"Computing family groups for {byPerson.Count:N0} trees…");
            var updates = new List<(long RelId, long Seq, string Group)>();
            // Both sets ignore case, so names differing only in letter case count as one group.
            var distinctGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ownerGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (personId, entries) in byPerson)
            {
                var names = FamilyGroupAssignment.ComputeGroupNames(entries, sibling500Count: true);
                foreach (var (seq, group) in names)
                {
                    updates.Add((personId, seq, group));
                    // Empty group names are still written back to their rows, but they are not
                    // counted as groups and never get a colour.
                    if (group.Length > 0) distinctGroups.Add(group);
                }
                // ownerId is null when the profile has no RelativeId; a long never equals null, so
                // in that case no owner groups are collected and no colour rows are inserted.
                if (personId == ownerId)
                {
                    foreach (var g in names.Values) if (g.Length > 0) ownerGroups.Add(g);
                }
            }

            // ── Atomic write ──────────────────────────────────────
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                progress?.Report($"Writing {updates.Count:N0} assignments…");
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = "UPDATE Ahnentafels SET GroupName = $g WHERE RelativeId = $r AND Seq = $s";
                var pG = cmd.CreateParameter(); pG.ParameterName = "$g"; cmd.Parameters.Add(pG);
                var pR = cmd.CreateParameter(); pR.ParameterName = "$r"; cmd.Parameters.Add(pR);
                var pS = cmd.CreateParameter(); pS.ParameterName = "$s"; cmd.Parameters.Add(pS);
                // A single prepared statement is reused for every row, and only the parameter
                // values change on each pass.
                cmd.Prepare();

                int i = 0;
                foreach (var (rel, seq, group) in updates)
                {
                    pG.Value = group; pR.Value = rel; pS.Value = seq;
                    cmd.ExecuteNonQuery();
                    // Checks cancellation once every 16384 rows (mask 0x3FFF): when i reaches
                    // 16384, 32768 and so on, the low 14 bits are zero, so the token is checked
                    // without adding cost to every row.
                    if ((++i & 0x3FFF) == 0) ct.ThrowIfCancellationRequested();
                }

                // Sync GroupColors: owner's groups minus existing names, alpha-ordered.
                var existing = (await conn.QueryAsync<string>(
                    new CommandDefinition("SELECT GroupName FROM GroupColors WHERE GroupName IS NOT NULL",
                        transaction: tx, cancellationToken: ct))).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Only the owner's own groups get colour rows, and names already present in any
                // letter case are skipped because both sets compare ignoring case. The
                // alphabetical order fixes which palette entry each new name receives.
                var missing = ownerGroups.Where(g => !existing.Contains(g))
                                         .OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
                if (missing.Count > 0)
                {
                    await using var ins = conn.CreateCommand();
                    ins.Transaction = (SqliteTransaction)tx;
                    ins.CommandText = "INSERT INTO GroupColors (GroupName, ColorMe) VALUES ($g, $c)";
                    var pgN = ins.CreateParameter(); pgN.ParameterName = "$g"; ins.Parameters.Add(pgN);
                    var pcN = ins.CreateParameter(); pcN.ParameterName = "$c"; ins.Parameters.Add(pcN);
                    ins.Prepare();
                    for (int k = 0; k < missing.Count; k++)
                    {
                        pgN.Value = missing[k];
                        // Colours repeat after ten new groups: the eleventh missing name (k = 10)
                        // gets the same colour as the first (k = 0).
                        pcN.Value = GroupPalette[k % GroupPalette.Length];
                        ins.ExecuteNonQuery();
                    }
                }

                await tx.CommitAsync(ct);
                progress?.Report($"Done — {distinctGroups.Count:N0} family groups assigned.");
                // Returns the number of distinct non-empty group names across all trees, not the
                // number of rows updated.
                return distinctGroups.Count;
            }
            finally { await tx.DisposeAsync(); }
        }, ct);
    }

    public Task<DatabaseInfo> GetInfoAsync(CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var s = await conn.QuerySingleAsync(
                @"SELECT
                    (SELECT Version FROM Settings LIMIT 1) AS Version,
                    (SELECT COUNT(*) FROM Person) AS People,
                    (SELECT COUNT(*) FROM Matches) AS Matches,
                    (SELECT COUNT(*) FROM ICWs) AS Icws");
            // The size is read from the file on disk, not queried through the connection.
            long fileSize = new FileInfo(_db.FilePath).Length;
            return new DatabaseInfo(_db.FilePath, (long)s.Version, fileSize, (long)s.People,
                                    (long)s.Matches, (long)s.Icws);
        }, ct);

    /// <summary>
    /// Deletes rows in dependent tables whose RelativeId does not match any Person row, all in one
    /// transaction. Returns the total number of rows deleted across every table.
    /// </summary>
    public Task<long> RemoveOrphansAsync(CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            var statements = new[]
            {
                "DELETE FROM Matches WHERE RelativeId1 NOT IN (SELECT Id FROM Person) OR RelativeId2 NOT IN (SELECT Id FROM Person)",
                "DELETE FROM ICWs WHERE RelativeId1 NOT IN (SELECT Id FROM Person) OR RelativeId2 NOT IN (SELECT Id FROM Person)",
                "DELETE FROM ProfileToRelative WHERE RelativeId NOT IN (SELECT Id FROM Person)",
                "DELETE FROM MatchKeys WHERE RelativeId NOT IN (SELECT Id FROM Person)",
                "DELETE FROM RelativeNotes WHERE RelativeId NOT IN (SELECT Id FROM Person)",
                "DELETE FROM RelativeLinks WHERE RelativeId NOT IN (SELECT Id FROM Person)",
                "DELETE FROM Ahnentafels WHERE RelativeId NOT IN (SELECT Id FROM Person)",
            };

            long total = 0;
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                foreach (var sql in statements)
                {
                    var n = await conn.ExecuteAsync(new CommandDefinition(sql, transaction: tx, cancellationToken: ct));
                    total += n;
                }
                await tx.CommitAsync(ct);
                return total;
            }
            finally { await tx.DisposeAsync(); }
        }, ct);

    /// <summary>
    /// Returns the number of bytes saved. This is clamped to 0 so the result is never negative if
    /// the file does not shrink.
    /// </summary>
    public Task<long> VacuumAsync(CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            long before = new FileInfo(_db.FilePath).Length;
            // VACUUM runs outside an explicit transaction because SQLite does not allow it inside
            // one.
            await conn.ExecuteAsync(new CommandDefinition("VACUUM", cancellationToken: ct));
            long after = new FileInfo(_db.FilePath).Length;
            return Math.Max(0, before - after);
        }, ct);
}
