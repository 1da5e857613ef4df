/*
 * Reads rows of the Ahnentafels table through the shared DormedexDatabase, whose ReadAsync hands
 * each query a connection and passes the cancellation token along. One query maps a single owner's
 * rows into AhnentafelEntry values, and the other counts rows per owner to rank owners by size.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

public sealed class AhnentafelRepository : IAhnentafelRepository
{
    /// <summary>
    /// Assigned only in the constructor; every query in this class goes through it.
    /// </summary>
    private DormedexDatabase _db;

    public AhnentafelRepository(DormedexDatabase db) { _db = db; }

    /// <summary>
    /// Rows come back sorted by Seq, and an owner with no rows gives an empty list. Text columns
    /// are cast to nullable strings, so NULL values stay null, while the two year columns go
    /// through SqlConvert.NullableLong.
    /// </summary>
    public Task<IReadOnlyList<AhnentafelEntry>> GetForOwnerAsync(long ownerRelativeId, CancellationToken ct = default)
        => _db.ReadAsync(async conn => (IReadOnlyList<AhnentafelEntry>)((await conn.QueryAsync(new CommandDefinition(
            @"SELECT Seq, Surname, Name, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace, GroupName
FROM Ahnentafels WHERE RelativeId = @ownerRelativeId
ORDER BY Seq", new { ownerRelativeId }, cancellationToken: ct)))
            .Select(r => new AhnentafelEntry(SqlConvert.Long(r.Seq), (string?)r.Surname, (string?)r.Name, (string?)r.Sex,
                SqlConvert.NullableLong(r.BirthYear), (string?)r.BirthPlace, SqlConvert.NullableLong(r.DeathYear), (string?)r.DeathPlace, (string?)r.GroupName)).ToList()), ct);

    /// <summary>
    /// Owners without a matching Relatives row are left out by the inner join. Owners with equal
    /// counts come back in no fixed order. SQLite treats a negative limit as no limit.
    /// </summary>
    public Task<IReadOnlyList<(long OwnerId, string OwnerName, long EntryCount)>> GetOwnersAsync(int limit, CancellationToken ct = default)
        => _db.ReadAsync(async conn => (IReadOnlyList<(long, string, long)>)((await conn.QueryAsync(new CommandDefinition(
            @"SELECT a.RelativeId, p.RelativeName, COUNT(*) AS EntryCount
FROM Ahnentafels a
JOIN Relatives p ON p.Id = a.RelativeId
GROUP BY a.RelativeId, p.RelativeName
ORDER BY EntryCount DESC
LIMIT @limit", new { limit }, cancellationToken: ct)))
            .Select(r => ((long)r.RelativeId, (string)r.RelativeName, (long)r.EntryCount)).ToList()), ct);
}
