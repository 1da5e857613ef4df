/*
 * Lists the relatives in one named group for one profile, built from a single query run through
 * the shared `_db.ReadAsync` connection helper. Group rows are joined to that profile's link data
 * and relative names, sorted by shared DNA (highest first), and mapped to `MrcaMemberRow`.
 */
using Dapper;
using Dormedex.Core.Data;
using Microsoft.Extensions.Logging;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyList<MrcaMemberRow>> GetMrcaGroupMembersAsync(long profileId, string groupName, CancellationToken ct = default)
        => _db.ReadAsync<IReadOnlyList<MrcaMemberRow>>(async conn =>
        {
            // Inner joins drop any relative with no link row for this profile, and DISTINCT
            // collapses repeated group entries, so a relative shows up once unless its link data
            // differs.
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT DISTINCT a.RelativeId, p.RelativeName, p.Status,
                       ptr.DNAShared, ptr.Segments, ptr.Side, ptr.MRCANote
                FROM Ahnentafels a
                JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId
                JOIN Relatives p ON p.Id = a.RelativeId
                WHERE a.GroupName = @groupName
                ORDER BY ptr.DNAShared DESC
                """,
                new { profileId, groupName }, cancellationToken: ct));
            // A missing name falls back to the id, so relative 42 with a null name becomes "#42".
            return rows.Select(r => new MrcaMemberRow(
                (long)r.RelativeId,
                (string?)r.RelativeName ?? $"#{r.RelativeId}",
                SqlConvert.NullableLong(r.Status),
                SqlConvert.Double(r.DNAShared),
                SqlConvert.Int(r.Segments),
                (string?)r.Side,
                (string?)r.MRCANote)).ToList();
        }, ct);
}
