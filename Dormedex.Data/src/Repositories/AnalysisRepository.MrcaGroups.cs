/*
 * Reads one profile's ahnentafel groups, keeping names that contain a hyphen but not "Unknown" or
 * "Private" and that have at least two distinct matched relatives, sums their shared cM, and gives
 * each group a palette colour.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Reference;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyList<MrcaGroupRow>> GetMrcaGroupsAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<MrcaGroupRow>>(async conn =>
        {
            // Colours are loaded on the same connection before the query, so one set serves every
            // row's lookup.
            var colors = await LoadGroupColorsAsync(conn, ct);
            // MRCA groups = ahnentafel groups of 2+ members
            IEnumerable<dynamic> rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT g.GroupName AS GroupName, COUNT(*) AS Members, SUM(g.DNAShared) AS TotalCm
                FROM (
                    SELECT DISTINCT a.GroupName, a.RelativeId, ptr.DNAShared
                    FROM Ahnentafels a
                    JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId
                    WHERE a.GroupName LIKE '%-%'
                      AND a.GroupName NOT LIKE '%Unknown%' AND a.GroupName NOT LIKE '%Private%'
                ) g
                GROUP BY g.GroupName
                HAVING COUNT(*) >= 2
                ORDER BY Members DESC, TotalCm DESC
                """,
                new { profileId }, cancellationToken: ct));
            // The list keeps the SQL order: largest groups first, with ties broken by higher total
            // cM.
            return rows
                .Select(r =>
                {
                    string groupName = (string)r.GroupName;
                    // SqlConvert turns the dynamic COUNT and SUM values into int and double.
                    return new MrcaGroupRow(groupName, SqlConvert.Int(r.Members), SqlConvert.Double(r.TotalCm),
                        GroupColorPalette.ColorFor(groupName, colors));
                })
                .ToList();
        }, ct);
}
