/*
 * Two read-only queries. One collects kit keys of persons who own a profile, upper-cased for
 * case-insensitive sources so that they compare against ComparableKey output, with duplicate
 * spellings such as "abc" and "ABC" collapsed by the set. The other returns push-state rows in Id
 * order, or none when the table is absent.
 */
#pragma warning disable SA1513

using Dormedex.Data.Merge;

namespace Dormedex.Data.Import;

public sealed partial class KitImportWriter
{
    /// <summary>
    /// The kit keys that belong to a profile owner, by source — in their
    /// comparable spelling.
    /// </summary>
    public Task<IReadOnlySet<(int Source, string KitKey)>> GetProfileKitKeysAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlySet<(int Source, string KitKey)>>(async conn => (await SqlRows.QueryAsync(conn, """
            SELECT DISTINCT k.MatchSource, k.MatchKey FROM MatchKeys k
            JOIN Profiles p ON p.RelativeId = k.RelativeId
            WHERE k.MatchKey IS NOT NULL
            """, ct).ConfigureAwait(false))
            .Select(r =>
            {
                int source = SqlConvert.Int(r["MatchSource"]);
                // The source code is read first, because it decides whether the key is
                // upper-cased.
                return (source, ComparableKey(source, (string)r["MatchKey"]));
            }).ToHashSet(), ct);

    /// <summary>Snapshot the per-kit push states.</summary>
    public Task<IReadOnlyList<KitPushRecord>> GetPushStatesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<KitPushRecord>>(async conn =>
        {
            // a database without the push-state table reads as no push state at all
            if (await SqlRows.ScalarAsync(conn,
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'DGC_PushState'",
                    ct).ConfigureAwait(false) == 0)
                return Array.Empty<KitPushRecord>();
            var rows = await SqlRows.QueryAsync(conn,
                "SELECT * FROM DGC_PushState ORDER BY Id", ct).ConfigureAwait(false);
            // A null KitKey becomes "", while the other text columns may stay null.
            return rows.Select(r => new KitPushRecord(
                SqlConvert.Int(r["MatchSource"]), r["KitKey"] as string ?? "",
                SqlConvert.Long(r["ProfileId"]), r["GatherFingerprint"] as string,
                r["PushedAt"] as string, r["ClientVersion"] as string)).ToList();
        }, ct);
}
