/*
 * Reads the matches linked to one profile from ProfileToRelative joined with Relatives.
 * GetPageAsync returns one sorted window of rows, CountAsync returns the total under the same
 * profile and name filter so a caller can size its pages, and GetRowAsync refetches a single
 * match. All three run inside db.ReadAsync, and both filtered queries build their name pattern
 * with ToLikePattern.
 */
using System.Data.Common;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

/// <summary>
/// SQLite-backed Matches-page list with a caller-chosen page window and sort column.
/// </summary>
public sealed class MatchListRepository : IMatchListRepository
{
    private DormedexDatabase db;
    private const string FromWhere =
        "FROM ProfileToRelative ptr\r\n" +
        "JOIN Relatives p ON p.Id = ptr.RelativeId\r\n" +
        "WHERE ptr.ProfileId = @profileId\r\n" +
        "  AND (@name IS NULL OR p.RelativeName LIKE @name ESCAPE '\\')";


    public MatchListRepository(DormedexDatabase db)
    {
        this.db = db;
    }


    public Task<IReadOnlyList<MatchListRow>> GetPageAsync(
        long profileId, string? nameFilter, MatchSortColumn sort, bool descending, int offset, int limit,
        CancellationToken ct = default) =>
        db.ReadAsync<IReadOnlyList<MatchListRow>>(async conn =>
        {
            // Each sort choice maps to a fixed SQL fragment, so no caller text reaches ORDER BY.
            // The CASTs force numeric rather than text comparison, and any unlisted enum value
            // falls back to sorting by name.
            var order = sort switch
            {
                MatchSortColumn.DnaShared     => "CAST(ptr.DNAShared AS REAL)",
                MatchSortColumn.LargestSegment => "CAST(ptr.LargestSegment AS REAL)",
                MatchSortColumn.SegmentCount   => "CAST(ptr.Segments AS INTEGER)",
                MatchSortColumn.Relationship   => "ptr.Relationship",
                _                              => "p.RelativeName",
            };
            var dir = descending ? "DESC" : "ASC";
            // RelativeName ASC breaks ties in the main sort, so rows with equal sort values keep
            // the same relative order from one page to the next. For example, offset 50 with limit
            // 25 returns rows 51 to 75 of that ordering.
            var rows = await conn.QueryAsync(new CommandDefinition(
                $"SELECT ptr.RelativeId, p.RelativeName, p.Sex, ptr.DNAShared, ptr.LargestSegment,\r\n" +
                $"       ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup,\r\n" +
                $"       p.Status, p.DataSource, p.ContactEmail\r\n" +
                $"{FromWhere}\r\n" +
                $"ORDER BY {order} {dir}, p.RelativeName ASC\r\n" +
                $"LIMIT @limit OFFSET @offset",
                new { profileId, name = ToLikePattern(nameFilter), limit, offset }, cancellationToken: ct));

            // Rows come back as dynamic objects. Nullable numeric columns go through SqlConvert,
            // while RelativeName is cast as non-null.
            return rows.Select(r => new MatchListRow(
                (long)r.RelativeId,
                (string)r.RelativeName,
                (string?)r.Sex,
                SqlConvert.NullableDouble(r.DNAShared),
                SqlConvert.NullableDouble(r.LargestSegment),
                SqlConvert.NullableLong(r.Segments),
                (string?)r.Relationship,
                (string?)r.Side,
                (string?)r.FamilyGroup,
                SqlConvert.NullableLong(r.Status),
                SqlConvert.NullableLong(r.DataSource),
                (string?)r.ContactEmail)).ToList();
        }, ct);


    public Task<long> CountAsync(long profileId, string? nameFilter, CancellationToken ct = default) =>
        db.ReadAsync(async conn => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM ProfileToRelative ptr\r\n" +
            "JOIN Relatives p ON p.Id = ptr.RelativeId\r\n" +
            "WHERE ptr.ProfileId = @profileId\r\n" +
            "  AND (@name IS NULL OR p.RelativeName LIKE @name ESCAPE '\\')",
            new { profileId, name = ToLikePattern(nameFilter) }, cancellationToken: ct)),
        ct);


    public Task<MatchListRow?> GetRowAsync(long profileId, long relativeId, CancellationToken ct = default) =>
        db.ReadAsync<MatchListRow?>(async conn =>
        {
            // Returns null when this profile has no link to that relative. More than one matching
            // row makes Dapper throw.
            var r = await conn.QuerySingleOrDefaultAsync(
                "SELECT ptr.RelativeId, p.RelativeName, p.Sex, ptr.DNAShared, ptr.LargestSegment,\r\n" +
                "       ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup,\r\n" +
                "       p.Status, p.DataSource, p.ContactEmail\r\n" +
                "FROM ProfileToRelative ptr\r\n" +
                "JOIN Relatives p ON p.Id = ptr.RelativeId\r\n" +
                "WHERE ptr.ProfileId = @profileId AND ptr.RelativeId = @relativeId",
                new { profileId, relativeId });
            if (r is null) return null;
            return new MatchListRow(
                (long)r.RelativeId,
                (string)r.RelativeName,
                (string?)r.Sex,
                SqlConvert.NullableDouble(r.DNAShared),
                SqlConvert.NullableDouble(r.LargestSegment),
                SqlConvert.NullableLong(r.Segments),
                (string?)r.Relationship,
                (string?)r.Side,
                (string?)r.FamilyGroup,
                SqlConvert.NullableLong(r.Status),
                SqlConvert.NullableLong(r.DataSource),
                (string?)r.ContactEmail);
        }, ct);


    /// <summary>
    /// Builds a substring LIKE pattern, or returns null for null or blank input, which disables the
    /// filter. Backslash is replaced first so the escapes added for % and _ are not doubled. For
    /// example, " 5%_a " becomes "%5\%\_a%".
    /// </summary>
    internal static string? ToLikePattern(string? nameFilter)
    {
        if (string.IsNullOrWhiteSpace(nameFilter)) return null;
        var escaped = nameFilter.Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        return $"%{escaped}%";
    }
}
