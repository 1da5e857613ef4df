/*
 * Builds the in-common-with matrix input for one profile inside a single database read. It first
 * picks the profile's top matches by shared DNA, then loads only the scraped ICW pairs whose two
 * relatives are both among those matches. The second query depends on the member list, so the
 * order matters.
 */
using Dapper;
using static Dormedex.Core.Analysis.Triangulation;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// SQLite implementation of <see cref="IAnalysisRepository"/> backed by the scraped
/// ICW tables. No network, no new schema.
/// </summary>
public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IcwMatrixInput> GetIcwMatrixInputAsync(
        long profileId, int topN, CancellationToken ct = default)
        => _db.ReadAsync(async conn =>
        {
            // Top-N matches by DNA share.
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT ptr.RelativeId, p.RelativeName, ptr.DNAShared
                FROM ProfileToRelative ptr
                JOIN Relatives p ON p.Id = ptr.RelativeId
                WHERE ptr.ProfileId = @profileId
                ORDER BY CAST(ptr.DNAShared AS REAL) DESC
                LIMIT @topN
                """,
                new { profileId, topN },
                cancellationToken: ct));

            // A null relative name falls back to "#" plus the id, so relative 42 shows as "#42".
            var members = rows.Select(r => new IcwMatrixMember(
                (long)r.RelativeId,
                (string)r.RelativeName ?? $"#{r.RelativeId}",
                SqlConvert.Double(r.DNAShared))).ToList();

            // The set of member ids is bound as the IN list for both columns of the pair query.
            var ids = members.Select(m => m.RelativeId).ToHashSet();
            var pairs = new HashSet<(long, long)>();
            // With no members, the pair query is skipped and the returned pair set stays empty.
            if (ids.Count > 0)
            {
                // Scraped ICW pairs, ordered RelativeId1 < RelativeId2.
                foreach (var row in await conn.QueryAsync<(long A, long B)>(new CommandDefinition(
                             """
                             SELECT RelativeId1, RelativeId2 FROM ICWs
                             WHERE RelativeId1 IN @ids AND RelativeId2 IN @ids
                             """,
                             new { ids },
                             cancellationToken: ct)))
                {
                    // Pairs are kept in the order stored in the ICWs table, and the set drops
                    // duplicate rows.
                    pairs.Add((row.A, row.B));
                }
            }

            return new IcwMatrixInput(members, pairs);
        }, ct);
}
