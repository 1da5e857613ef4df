/*
 * Reads match segments from the Matches table into MatchSegment records, keeping only chromosomes
 * 1 to 23, sorted by chromosome and start position, and capped at a caller-given row count.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using static Dormedex.Core.Analysis.Triangulation;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public async Task<IReadOnlyList<MatchSegment>> GetAllMatchSegmentsAsync(SqliteConnection conn, int limit, CancellationToken ct = default)
    {
        // LIMIT runs after ORDER BY, so a limit of 100 keeps the 100 lowest-positioned segments,
        // starting from chromosome 1. RelativeId2 is returned as the segment's Id.
        var rows = await conn.QueryAsync(new CommandDefinition("""
            SELECT RelativeId2 AS Id, Chr, StartPoint, EndPoint, cMs
            FROM Matches
            WHERE Chr BETWEEN 1 AND 23
            ORDER BY Chr, StartPoint
            LIMIT @limit
            """, new { limit }, cancellationToken: ct));

        // Each untyped Dapper row goes through SqlConvert and becomes a list.
        return rows.Select(r => new MatchSegment(
            SqlConvert.Long(r.Id),
            SqlConvert.Int(r.Chr),
            SqlConvert.Double(r.StartPoint),
            SqlConvert.Double(r.EndPoint),
            SqlConvert.Double(r.cMs)
        )).ToList();
    }
}
