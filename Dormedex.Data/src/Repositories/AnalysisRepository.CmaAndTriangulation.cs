/*
 * Reads DNA match data for the analysis engines through the shared database reader. One query
 * returns the segments a profile shares with chosen members, filtered by SNP count and optional
 * chromosome and ordered by chromosome then start. Another hands all segments to a helper, and a
 * third collects in-common-with pairs into a set. Each read runs inside _db.ReadAsync with
 * buffered results and the caller's cancellation token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Analysis;
using Dormedex.Core.Analysis.Cma;
using static Dormedex.Core.Analysis.Triangulation;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

/// <summary>Dapper reads for the CMA and triangulation engines.</summary>
public sealed partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>Segments shared with profile members.</summary>
    public Task<IReadOnlyList<CmaSegment>> GetCmaSegmentsAsync(long profileId, IReadOnlyCollection<long> memberIds,
        int minSnps, int? chromosome, CancellationToken ct = default)
        => _db.ReadAsync<IReadOnlyList<CmaSegment>>(async conn =>
        {
            // With no members there is nothing to match, so the query is skipped entirely.
            if (memberIds.Count == 0)
            {
                return [];
            }
            // A minSnps of zero or less turns off the SNP filter, and a null chromosome keeps all
            // of 1–23; with minSnps 500, a 480-SNP segment is dropped. TotalCm comes from the
            // profile link, so members not linked to profileId yield no rows.
            const string sql = """
                SELECT m.RelativeId2 AS Id, p.RelativeName AS Name, ptr.DNAShared AS TotalCm,
                       m.Chr, m.StartPoint, m.EndPoint, m.cMs, m.SNPs
                FROM Matches m
                JOIN ProfileToRelative ptr ON ptr.RelativeId = m.RelativeId2 AND ptr.ProfileId = @profileId
                JOIN Relatives p ON p.Id = m.RelativeId2
                WHERE m.RelativeId2 IN @ids AND m.Chr BETWEEN 1 AND 23
                  AND (@minSnps <= 0 OR m.SNPs >= @minSnps)
                  AND (@chr IS NULL OR m.Chr = @chr)
                ORDER BY m.Chr, m.StartPoint
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { profileId, ids = memberIds, minSnps, chr = chromosome },
                flags: CommandFlags.Buffered, cancellationToken: ct));
            // Ids become strings, and a missing name falls back to the id, so relative 42 with no
            // name shows as "#42".
            return rows.Select(r => new CmaSegment(
                SqlConvert.Long(r.Id).ToString(),
                (string)r.Name ?? $"#{r.Id}",
                SqlConvert.Double(r.TotalCm),
                SqlConvert.Int(r.Chr),
                SqlConvert.Double(r.StartPoint),
                SqlConvert.Double(r.EndPoint),
                SqlConvert.Double(r.cMs),
                SqlConvert.Long(r.SNPs))).ToList();
        }, ct);

    /// <summary>All segments (Chr 1–23), optionally limited.</summary>
    public Task<IReadOnlyList<MatchSegment>> GetMatchSegmentsAsync(int limit, CancellationToken ct = default)
        => _db.ReadAsync(conn => GetAllMatchSegmentsAsync(conn, limit, ct), ct);

    /// <summary>Pairs that match each other (in common with): (testId, matchId) tuples.</summary>
    public Task<HashSet<(long, long)>> GetIcwPairsAsync(int limit, CancellationToken ct = default)
        => _db.ReadAsync<HashSet<(long, long)>>(async conn =>
        {
            // With no ORDER BY, the database decides which pairs fall under the limit.
            const string sql = "SELECT RelativeId1, RelativeId2 FROM ICWs LIMIT @limit";
            var rows = await conn.QueryAsync<(long RelativeId1, long RelativeId2)>(
                new CommandDefinition(sql, new { limit }, flags: CommandFlags.Buffered, cancellationToken: ct));
            // The set drops repeated pairs, but (a, b) and (b, a) stay as separate entries.
            var set = new HashSet<(long, long)>();
            foreach (var (a, b) in rows)
            {
                set.Add((a, b));
            }
            return set;
        }, ct);
}
