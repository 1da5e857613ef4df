using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Analysis.Wic;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Reads for the WIC cluster analysis: match counts per data source and
/// the matches of a profile within a shared-cM range.
/// </summary>
public sealed partial class AnalysisRepository : IAnalysisRepository
{
    private readonly DormedexDatabase _db;

    public AnalysisRepository(DormedexDatabase db) => _db = db;

    /// <summary>
    /// Number of matches of the profile per data source code, most
    /// frequent first.
    /// </summary>
    public Task<IReadOnlyList<(int Code, long Count)>> GetWicSourcesAsync(
        long profileId, CancellationToken ct = default) => _db.ReadAsync<IReadOnlyList<(int Code, long Count)>>(async conn =>
    {
        // Persons with a null DataSource are left out, so the counts can sum to fewer than the
        // profile's matches.
        var rows = await conn.QueryAsync(new CommandDefinition("""
            SELECT p.DataSource AS Code, COUNT(*) AS Cnt
            FROM ProfileToRelative ptr
            JOIN Relatives p ON p.Id = ptr.RelativeId
            WHERE ptr.ProfileId = @profileId AND p.DataSource IS NOT NULL
            GROUP BY p.DataSource
            ORDER BY Cnt DESC
            """, new { profileId }, cancellationToken: ct));
        return rows.Select(r => (SqlConvert.Int((object)r.Code), (long)r.Cnt)).ToList();
    }, ct);

    /// <summary>
    /// Matches of the profile whose shared cM lies within the given range,
    /// largest first, limited to topN and optionally to one data source.
    /// Paternal/Maternal are separate tests -- a "Both" side is both.
    /// </summary>
    public Task<Dictionary<string, CL_Match>> GetWicMatchesAsync(
        long profileId, double minCm, double maxCm, int topN, int? source = null,
        CancellationToken ct = default) => _db.ReadAsync(async conn =>
    {
        // DNAShared is cast to REAL only for ordering, so stored text values sort numerically. The
        // range test compares the column as stored. A null @source drops the source filter, and
        // LIMIT @topN caps the rows after sorting.
        var rows = await conn.QueryAsync(new CommandDefinition("""
            SELECT ptr.RelativeId, p.RelativeName, ptr.DNAShared, ptr.LargestSegment,
                   ptr.Segments, ptr.Side, ptr.MRCANote
            FROM ProfileToRelative ptr
            JOIN Relatives p ON p.Id = ptr.RelativeId
            WHERE ptr.ProfileId = @profileId
              AND ptr.DNAShared >= @minCm AND ptr.DNAShared <= @maxCm
              AND (@source IS NULL OR p.DataSource = @source)
            ORDER BY CAST(ptr.DNAShared AS REAL) DESC
            LIMIT @topN
            """, new { profileId, minCm, maxCm, topN, source }, cancellationToken: ct));
        // Keys are RelativeId as decimal text, so the key comparer's case rule has no effect on
        // them. A repeated RelativeId overwrites the earlier row instead of throwing.
        var result = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var id = ((long)row.RelativeId).ToString();
            string? side = (string?)row.Side;
            // A missing RelativeName falls back to "#" plus the id, so every match has a display
            // name.
            result[id] = new CL_Match
            {
                MatchID = id,
                Name = (string?)row.RelativeName ?? "#" + id,
                SharedCM = SqlConvert.Decimal(row.DNAShared),
                LongestBlock = SqlConvert.Decimal(row.LargestSegment),
                SharedSegments = SqlConvert.Int(row.Segments),
                Notes = (string?)row.MRCANote,
                Paternal = HasSide(side, "Pat"),
                Maternal = HasSide(side, "Mat"),
            };
        }
        return result;
    }, ct);

    /// <summary>
    /// Side text matches case-insensitively by substring, so any value containing "Pat" or "Mat"
    /// sets that flag, and a value containing "Both" sets both. Null or empty sets neither.
    /// </summary>
    private static bool HasSide(string? side, string which) =>
        !string.IsNullOrEmpty(side) &&
        (side.Contains(which, StringComparison.OrdinalIgnoreCase) ||
         side.Contains("Both", StringComparison.OrdinalIgnoreCase));
}
