/*
 * Reads up to limit segment rows for one profile's matches on chromosomes 1 to 22, skipping rows
 * whose end is not past their start, with the largest shared DNA first. Each row becomes a
 * MatchSegment with its values passed through SqlConvert, and a null relative name becomes
 * "match".
 */
using Dapper;
using static Dormedex.Core.Analysis.Triangulation;

namespace Dormedex.Data.Repositories;

// Left out of the build: reads DNAMatches and Relatives.DNAMatchId, which exist in no schema.
public sealed partial class AnalysisRepository
{
    public Task<IReadOnlyList<MatchSegment>> GetSegmentsAsync(
        long profileId, int limit, CancellationToken ct = default)
        => _db.ReadAsync(async conn =>
        {
            // DNAShared is cast to REAL so the order is numeric; compared as text, "9.5" would
            // sort above "120".
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT dm.Chromosome, dm.BPStart, dm.BPEnd, p.RelativeName, ptr.DNAShared
                FROM ProfileToRelative ptr
                JOIN Relatives p ON p.Id = ptr.RelativeId
                JOIN DNAMatches dm ON dm.Id = p.DNAMatchId
                WHERE ptr.ProfileId = @profileId
                  AND dm.Chromosome BETWEEN 1 AND 22
                  AND dm.BPEnd > dm.BPStart
                ORDER BY CAST(ptr.DNAShared AS REAL) DESC
                LIMIT @limit
                """,
                new { profileId, limit },
                cancellationToken: ct));

            // The cast gives the lambda the interface type the method returns, since ToList yields
            // a List.
            return (IReadOnlyList<MatchSegment>)rows.Select(r => new MatchSegment(
                SqlConvert.Long(r.Chromosome),
                SqlConvert.Long(r.BPStart),
                SqlConvert.Long(r.BPEnd),
                (string)r.RelativeName ?? "match",
                SqlConvert.Double(r.DNAShared))).ToList();
        }, ct);
}
