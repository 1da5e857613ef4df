using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// For a group member, their ancestors in the same group that have a recorded
    /// life event (from the cached Ahnentafel), oldest first — a family-history
    /// timeline for the group. Stored as "EventSummary".
    /// </summary>
    public Task<IReadOnlyList<GroupEventRow>> GetGroupTimelineAsync(long profileId, string groupName, CancellationToken ct = default)
        => _db.ReadAsync<IReadOnlyList<GroupEventRow>>(async conn => (await conn.QueryAsync(new CommandDefinition(@"SELECT DISTINCT a.Name AS AncestorName, a.EventSummary, a.BirthYear
FROM Ahnentafels a
JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId
WHERE a.GroupName = @groupName
  AND a.EventSummary IS NOT NULL AND a.EventSummary <> ''
ORDER BY a.BirthYear", new { profileId, groupName }, flags: CommandFlags.Buffered, cancellationToken: ct)))
                  .Select(r => new GroupEventRow((string)r.AncestorName ?? "", (string)r.EventSummary,
                      SqlConvert.NullableLong(r.BirthYear)))
                  .ToList(),
              ct);
}
