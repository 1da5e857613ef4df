/*
 * Reads chromosome segment matches from the Matches table through the database's ReadAsync wrapper
 * and turns Dapper's dynamic rows into DormedexSegment values. All three queries share one
 * chromosome filter, and the two list queries share a single mapping step.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

public sealed class SegmentRepository : ISegmentRepository
{
    private readonly DormedexDatabase _db;
    public SegmentRepository(DormedexDatabase db) => _db = db;

    /// <summary>
    /// Only rows with Chr 1 through 23 pass, so CountAsync counts the same set of rows the list
    /// queries read.
    /// </summary>
    private const string RealChrFilter = "Chr BETWEEN 1 AND 23";

    /// <summary>
    /// A relative can be stored in either id column, so the CASE returns the other side: row (7,
    /// 12) queried for 12 gives OtherId 7.
    /// </summary>
    public Task<IReadOnlyList<DormedexSegment>> GetForRelativeAsync(long relativeId, CancellationToken ct = default)
        => _db.ReadAsync(async conn => Map(await conn.QueryAsync(new CommandDefinition(
            "SELECT CASE WHEN RelativeId1 = @relativeId THEN RelativeId2 ELSE RelativeId1 END AS OtherId, " +
            "MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs " +
            "FROM Matches WHERE (RelativeId1 = @relativeId OR RelativeId2 = @relativeId) AND " + RealChrFilter +
            " ORDER BY Chr, StartPoint", new { relativeId }, cancellationToken: ct))), ct);

    /// <summary>
    /// OtherId is always RelativeId2 here, and limit caps the rows after sorting by Chr and
    /// StartPoint.
    /// </summary>
    public Task<IReadOnlyList<DormedexSegment>> GetAllAsync(int limit, CancellationToken ct = default)
        => _db.ReadAsync(async conn => Map(await conn.QueryAsync(new CommandDefinition(
            "SELECT RelativeId2 AS OtherId, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs " +
            "FROM Matches WHERE " + RealChrFilter + " ORDER BY Chr, StartPoint LIMIT @limit", new { limit }, cancellationToken: ct))), ct);

    public Task<long> CountAsync(CancellationToken ct = default)
        => _db.ReadAsync(conn => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM Matches WHERE " + RealChrFilter, cancellationToken: ct)), ct);

    /// <summary>
    /// MatchSource, cMs and SNPs may be null, while Chr and both points use the non-nullable
    /// converters; ToList builds the list inside the ReadAsync callback.
    /// </summary>
    private static IReadOnlyList<DormedexSegment> Map(IEnumerable<dynamic> rows) => rows.Select(r => new DormedexSegment(
        (long)r.OtherId,
        SqlConvert.NullableInt(r.MatchSource),
        SqlConvert.Int(r.Chr),
        SqlConvert.Double(r.StartPoint),
        SqlConvert.Double(r.EndPoint),
        SqlConvert.NullableDouble(r.cMs),
        SqlConvert.NullableLong(r.SNPs))).ToList();
}
