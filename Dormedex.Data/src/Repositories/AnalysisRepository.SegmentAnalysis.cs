/*
 * Reads one profile's matched DNA segments, for a single chromosome or all of 1 to 23, ordered by
 * chromosome and start. It drops segments that fall in the given excluded regions and maps the
 * rest to rows with the relative's name, side, family group and a color for that group, using
 * group colors loaded on the same connection.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Dna;
using Dormedex.Core.Reference;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyList<SegmentAnalysisRow>> GetSegmentAnalysisAsync(long profileId, int? chr,
        IReadOnlyList<FalsePositiveRegion> exclude, int limit, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<SegmentAnalysisRow>>(async conn =>
        {
            // Colors are loaded once per call and reused for every row.
            var colors = await LoadGroupColorsAsync(conn, ct);
            const string sql =
                """
                SELECT m.RelativeId2 AS RelativeId, p.RelativeName, m.Chr, m.StartPoint, m.EndPoint,
                       m.cMs, ptr.Side, ptr.FamilyGroup
                FROM Matches m
                JOIN ProfileToRelative ptr ON ptr.RelativeId = m.RelativeId2 AND ptr.ProfileId = @profileId
                JOIN Relatives p ON p.Id = m.RelativeId2
                WHERE m.Chr BETWEEN 1 AND 23 AND (@chr IS NULL OR m.Chr = @chr)
                ORDER BY m.Chr, m.StartPoint
                LIMIT @limit
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { profileId, chr, limit }, cancellationToken: ct));
            var list = new List<SegmentAnalysisRow>();
            foreach (var r in rows)
            {
                int rowChr = SqlConvert.Int(r.Chr);
                double rowStart = SqlConvert.Double(r.StartPoint);
                double rowEnd = SqlConvert.Double(r.EndPoint);
                // The filter call is skipped when there are no exclusions.
                if (exclude.Count > 0 && FalsePositiveFilter.IsExcluded(rowChr, rowStart, rowEnd, exclude))
                    continue;
                string? familyGroup = (string?)r.FamilyGroup;
                list.Add(new SegmentAnalysisRow((long)r.RelativeId,
                    (string)(r.RelativeName ?? $"#{r.RelativeId}"), rowChr, rowStart, rowEnd,
                    (double)SqlConvert.Double(r.cMs), (string)r.Side, familyGroup,
                    GroupColorPalette.ColorFor(familyGroup, colors)));
            }
            return list;
        }, ct);
}
