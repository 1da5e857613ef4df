/*
 * Maps each named ancestry group of a profile's owner to the side it falls on, paternal or
 * maternal. It first reads the relative linked to the profile, then groups that relative's
 * Ahnentafel rows by group name. The smallest sequence number in each group decides its side.
 */
using Dapper;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyDictionary<string, string>> GetOwnerGroupSidesAsync(long profileId, CancellationToken ct = default)
    {
        return _db.ReadAsync(async conn =>
        {
            // Keys ignore case, so group names that differ only in case share one entry, and the
            // last row read wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var ownerId = await conn.QueryFirstOrDefaultAsync<long?>(
                new CommandDefinition("SELECT RelativeId FROM Profiles WHERE Id = @profileId",
                    new { profileId }, cancellationToken: ct));
            // An unknown profile or a null RelativeId gives an empty map, not an error.
            if (ownerId is null) return (IReadOnlyDictionary<string, string>)map;

            foreach (var row in await conn.QueryAsync(new CommandDefinition(
                         @"SELECT GroupName, MIN(Seq) AS MinSeq
FROM Ahnentafels
WHERE RelativeId = @oid AND GroupName IS NOT NULL AND GroupName <> ''
GROUP BY GroupName",
                         new { oid = ownerId.Value }, cancellationToken: ct)))
            {
                string g = (string)row.GroupName;
                if (string.IsNullOrEmpty(g)) continue;
                var side = AhnentafelMath.SideOf(SqlConvert.Long(row.MinSeq));
                // Groups whose side is neither paternal nor maternal are left out of the map.
                if (side is AhnentafelMath.Side.Paternal or AhnentafelMath.Side.Maternal)
                    map[g] = side.ToString();
            }

            return (IReadOnlyDictionary<string, string>)map;
        }, ct);
    }
}
