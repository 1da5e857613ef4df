using Dapper;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Painter;

/// <summary>
/// Reads segments per profile and writes segment metadata (Side, GroupName) back to
/// ProfileToMatches — the Segment Painter's entire persistence.
/// </summary>
public sealed class SegmentPainterRepository
{
    private readonly DormedexDatabase _db;

    public SegmentPainterRepository(DormedexDatabase db) => _db = db;

    /// <summary>Profiles that have at least one autosomal segment (chr 1-23).</summary>
    public Task<IReadOnlyList<PainterProfile>> GetProfilesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<PainterProfile>>(async conn =>
        {
            // The inner joins drop profiles with no segments on chromosomes 1-23. Segs also counts
            // hidden links, so it can be larger than the GetSegmentsAsync result.
            const string sql = """
                SELECT p.Id, p.Name, COUNT(*) AS Segs
                FROM Profiles p
                JOIN ProfileToMatches l ON l.ProfileId = p.Id
                JOIN Matches m ON m.Id = l.MatchId
                WHERE m.Chr BETWEEN 1 AND 23
                GROUP BY p.Id, p.Name
                ORDER BY p.Name COLLATE NOCASE, p.Id
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(r => new PainterProfile(
                SqlConvert.Long(r.Id),
                (string?)r.Name ?? $"Profile {r.Id}",
                SqlConvert.Int(r.Segs))).ToList();
        }, ct);

    /// <summary>
    /// Segments of one profile, chromosomes 1-23, ordered biologically; hidden links are skipped.
    /// </summary>
    public Task<IReadOnlyList<PainterSegment>> GetSegmentsAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<PainterSegment>>(async conn =>
        {
            // l.Id breaks ties so segments with identical coordinates keep a stable order. The
            // LEFT JOIN keeps links whose relative row is missing.
            const string sql = """
                SELECT l.Id AS LinkId, l.RelativeId, r.PersonGuid, r.RelativeName, m.MatchSource,
                       m.Chr, m.StartPoint, m.EndPoint, m.cMs, l.Side, l.GroupName, l.isConfirmed, l.isHidden
                FROM ProfileToMatches l
                JOIN Matches m ON m.Id = l.MatchId
                LEFT JOIN Relatives r ON r.Id = l.RelativeId
                WHERE l.ProfileId = @profileId AND m.Chr BETWEEN 1 AND 23
                ORDER BY m.Chr, m.StartPoint, m.EndPoint, l.Id
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { profileId }, cancellationToken: ct))
                .ConfigureAwait(false);
            // Hidden rows are dropped here, after the query, not in SQL.
            return rows.Where(r => !IsTrue(r.isHidden)).Select(r => new PainterSegment(
                SqlConvert.Long(r.LinkId),
                SqlConvert.Long(r.RelativeId),
                (string?)r.PersonGuid,
                (string?)r.RelativeName ?? $"#{r.RelativeId}",
                SqlConvert.NullableInt(r.MatchSource),
                SqlConvert.Int(r.Chr),
                SqlConvert.Double(r.StartPoint),
                SqlConvert.Double(r.EndPoint),
                SqlConvert.NullableDouble(r.cMs),
                ((string?)r.Side ?? "").Trim(),
                ((string?)r.GroupName ?? "").Trim(),
                IsTrue(r.isConfirmed))).ToList();
        }, ct);

    /// <summary>Set Side on every link row backing the selected identities (same identity may appear twice).</summary>
    public Task<int> SetSideAsync(long profileId, IReadOnlyCollection<PainterSegmentKey> segments,
        PainterSide side, CancellationToken ct = default) =>
        UpdateEachAsync(profileId, segments, "Side", PainterLayout.Code(side), ct);

    /// <summary>Set Side on every segment assigned to a group.</summary>
    public Task<int> SetGroupSideAsync(long profileId, string groupName, PainterSide side,
        CancellationToken ct = default)
    {
        var group = (groupName ?? "").Trim();
        // A blank group name returns zero, so ungrouped segments are never set as one block.
        if (group.Length == 0) return Task.FromResult(0);
        return _db.WriteInTransactionAsync(async (conn, tx) =>
        {
            const string sql = """
                UPDATE ProfileToMatches SET Side = @code
                WHERE ProfileId = @profileId AND trim(GroupName) = @group
                """;
            return await conn.ExecuteAsync(new CommandDefinition(
                sql, new { profileId, group, code = PainterLayout.Code(side) }, tx, cancellationToken: ct))
                .ConfigureAwait(false);
        }, ct: ct);
    }

    /// <summary>Assign the selected identities to a group name (empty = no group).</summary>
    public Task<int> MoveToGroupAsync(long profileId, IReadOnlyCollection<PainterSegmentKey> segments,
        string groupName, CancellationToken ct = default) =>
        UpdateEachAsync(profileId, segments, "GroupName", (groupName ?? "").Trim(), ct);

    /// <summary>
    /// Merge group <paramref name="fromGroup"/> into <paramref name="intoGroup"/> — rewrites every
    /// GroupName equal to <paramref name="fromGroup"/> in the profile. Empty from/into is a no-op.
    /// </summary>
    public Task<int> MergeGroupsAsync(long profileId, string fromGroup, string intoGroup,
        CancellationToken ct = default)
    {
        var from = (fromGroup ?? "").Trim();
        var into = (intoGroup ?? "").Trim();
        // Blank names and self-merges return zero without writing. Merging into itself would
        // otherwise report every row as changed.
        if (from.Length == 0 || into.Length == 0 || from == into) return Task.FromResult(0);
        return _db.WriteInTransactionAsync(async (conn, tx) =>
        {
            const string sql = """
                UPDATE ProfileToMatches SET GroupName = @into
                WHERE ProfileId = @profileId AND trim(GroupName) = @from
                """;
            return await conn.ExecuteAsync(new CommandDefinition(
                sql, new { profileId, from, into }, tx, cancellationToken: ct)).ConfigureAwait(false);
        }, ct: ct);
    }

    private Task<int> UpdateEachAsync(long profileId, IReadOnlyCollection<PainterSegmentKey> segments,
        string column, string value, CancellationToken ct)
    {
        // An empty selection opens no transaction and reports zero.
        if (segments.Count == 0) return Task.FromResult(0);
        return _db.WriteInTransactionAsync(async (conn, tx) =>
        {
            // A row hit by two keys in the same selection is counted twice, so the total can
            // exceed the number of distinct rows changed.
            var updated = 0;
            // Update by identity (chr, start, end + person) so every matching link row changes,
            // not only a single link Id — the natural key is not unique.
            foreach (var seg in segments)
            {
                // column is spliced into the SQL text rather than bound, so it must stay one of
                // the fixed names passed in this class, "Side" or "GroupName".
                var sql = $"""
                    UPDATE ProfileToMatches SET {column} = @value
                    WHERE Id IN (
                        SELECT l.Id FROM ProfileToMatches l
                        JOIN Matches m ON m.Id = l.MatchId
                        LEFT JOIN Relatives r ON r.Id = l.RelativeId
                        WHERE l.ProfileId = @profileId AND m.Chr = @chr
                          AND m.StartPoint = @start AND m.EndPoint = @end
                          AND CASE WHEN @guid IS NULL THEN l.Id = @linkId ELSE r.PersonGuid = @guid END)
                    """;
                updated += await conn.ExecuteAsync(new CommandDefinition(
                    sql, new { value, profileId, chr = seg.Chr, start = seg.Start, end = seg.End, guid = seg.PersonGuid,
                        linkId = seg.LinkId }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }
            return updated;
        }, ct: ct);
    }

    /// <summary>SQLite bool columns arrive as long/int/string depending on the source.</summary>
    private static bool IsTrue(object? value) => value switch
    {
        null or DBNull => false,
        long l => l != 0,
        int i => i != 0,
        double d => d != 0,
        string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
        _ => false,
    };
}
