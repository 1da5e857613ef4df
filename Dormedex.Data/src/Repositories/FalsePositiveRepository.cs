/*
 * Stores and reads per-profile false-positive chromosome segments in the FalsePositiveSegments
 * table with Dapper, sending every read through the database's ReadAsync and every write through
 * its WriteAsync. Positions are kept in megabase pairs, and MbpToBp links the two units:
 * GetRegionsBpAsync multiplies stored values to get base pairs, and SeedDefaultsAsync divides
 * base-pair defaults before inserting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Dna;

namespace Dormedex.Data.Repositories;

public sealed class FalsePositiveRepository : IFalsePositiveRepository
{
    private readonly DormedexDatabase _db;
    /// <summary>
    /// A stored StartPoint of 1.5 Mbp becomes 1,500,000 bp when read as a region.
    /// </summary>
    private const double MbpToBp = 1_000_000.0;

    public FalsePositiveRepository(DormedexDatabase db) => _db = db;

    public Task<IReadOnlyList<FalsePositiveRow>> GetRowsAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<FalsePositiveRow>>(async conn =>
        {
            // Rows are ordered by chromosome, then start, and their positions stay in Mbp, unlike
            // GetRegionsBpAsync.
            var rows = await conn.QueryAsync(new CommandDefinition(@"SELECT Id, Chr, StartPoint, EndPoint FROM FalsePositiveSegments
WHERE ProfileId = @profileId ORDER BY Chr, StartPoint", new { profileId }, cancellationToken: ct));
            return rows.Select(r => new FalsePositiveRow(
                (long)r.Id,
                SqlConvert.Int(r.Chr),
                SqlConvert.Double(r.StartPoint),
                SqlConvert.Double(r.EndPoint)))
                .ToList();
        }, ct);

    public Task<IReadOnlyList<FalsePositiveRegion>> GetRegionsBpAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<FalsePositiveRegion>>(async conn =>
        {
            // There is no ORDER BY here, so regions come back in whatever order the database
            // returns them.
            var rows = await conn.QueryAsync(new CommandDefinition(@"SELECT Chr, StartPoint, EndPoint FROM FalsePositiveSegments WHERE ProfileId = @profileId",
                new { profileId }, cancellationToken: ct));
            return rows.Select(r => new FalsePositiveRegion(
                SqlConvert.Int(r.Chr),
                SqlConvert.Double(r.StartPoint) * MbpToBp,
                SqlConvert.Double(r.EndPoint) * MbpToBp))
                .ToList();
        }, ct);

    /// <summary>
    /// Callers pass positions already in Mbp, and they are stored without conversion.
    /// </summary>
    public Task AddAsync(long profileId, int chr, double startMbp, double endMbp, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO FalsePositiveSegments (ProfileId, Chr, StartPoint, EndPoint)
VALUES (@profileId, @chr, @startMbp, @endMbp)",
                new { profileId, chr, startMbp, endMbp }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM FalsePositiveSegments WHERE Id = @id", new { id }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task DeleteAllForProfileAsync(long profileId, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM FalsePositiveSegments WHERE ProfileId = @profileId",
                new { profileId }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task<int> SeedDefaultsAsync(long profileId, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // All default inserts share one transaction, so if any insert throws, CommitAsync is
            // skipped and disposing in finally discards the uncommitted rows.
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                var n = 0;
                foreach (var (chr, startBp, endBp) in FalsePositiveDefaults.Regions)
                {
                    await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO FalsePositiveSegments (ProfileId, Chr, StartPoint, EndPoint)
VALUES (@profileId, @chr, @start, @end)",
                        new { profileId, chr, start = startBp / MbpToBp, end = endBp / MbpToBp }, tx, cancellationToken: ct));
                    n++;
                }
                await tx.CommitAsync(ct);
                // The count equals the number of default regions, because each loop pass inserts
                // one row.
                return n;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }, ct);
}
