/*
 * Returns match segments on chromosomes 1 to 23 for relatives tied to one profile and listed under
 * a named group, each tagged with that group's colour. Colours load first on the same connection,
 * then one query joins matches, profile links and names, ordered by chromosome and start, capped
 * at 5000 rows.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Reference;
using Microsoft.Extensions.Logging;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyList<SegmentAnalysisRow>> GetGroupSegmentsAsync(long profileId, string groupName, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<SegmentAnalysisRow>>(async conn =>
        {
            var colors = await LoadGroupColorsAsync(conn, ct);
            // Resolved once, so every returned row carries the same colour.
            var color  = GroupColorPalette.ColorFor(groupName, colors);
            var sql = """
                SELECT m.RelativeId2 AS RelativeId, p.RelativeName, m.Chr, m.StartPoint, m.EndPoint, m.cMs, ptr.Side
                FROM Matches m
                JOIN ProfileToRelative ptr ON ptr.RelativeId = m.RelativeId2 AND ptr.ProfileId = @profileId
                JOIN Relatives p ON p.Id = m.RelativeId2
                WHERE m.Chr BETWEEN 1 AND 23
                  AND m.RelativeId2 IN (SELECT DISTINCT a.RelativeId FROM Ahnentafels a WHERE a.GroupName = @groupName)
                ORDER BY m.Chr, m.StartPoint
                LIMIT 5000
                """;
            // Buffered reads all rows before mapping; a null name becomes "#" plus the id, e.g.
            // "#42".
            return (await conn.QueryAsync(new CommandDefinition(sql, new { profileId, groupName }, flags: CommandFlags.Buffered, cancellationToken: ct)))
                .Select(r => new SegmentAnalysisRow((long)r.RelativeId, (string)r.RelativeName ?? $"#{r.RelativeId}", SqlConvert.Int(r.Chr), SqlConvert.Double(r.StartPoint), SqlConvert.Double(r.EndPoint), SqlConvert.Double(r.cMs), (string)r.Side, groupName, color))
                .ToList();
        }, ct);
}
