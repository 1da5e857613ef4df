/*
 * Searches and rewrites text columns of the Relatives table with Dapper on SQLite, leaving out
 * rows flagged as tree ancestors. Each public method builds SQL that takes the column name from
 * PersonSearchField.Column and passes user text through Like as a parameter. Each runs inside
 * _db.ReadAsync or _db.WriteAsync. Map turns the rows from the queries into PersonSearchHit
 * records. CountFieldMatchesAsync and ReplaceAllAsync share one WHERE clause, so a count taken
 * first matches the rows a replace would update.
 */
using System.Data;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Search;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>Tester-scoped search + replace: tree ancestors are excluded
/// from every query.</summary>
public sealed class PersonSearchRepository : IPersonSearchRepository
{
    private readonly DormedexDatabase _db;
    /// <summary>
    /// NULL counts as not an ancestor, so rows with no flag set are still searched.
    /// </summary>
    private const string TesterOnly = "(IsTreeAncestor IS NULL OR IsTreeAncestor = 0)";

    public PersonSearchRepository(DormedexDatabase db) => _db = db;

    public Task<IReadOnlyList<PersonSearchHit>> SearchAsync(
        PersonSearchField field, string text, int limit, CancellationToken ct = default)
    {
        return _db.ReadAsync(async conn =>
        {
            // The column name is placed into the SQL text, while the search text goes in as a
            // parameter; ESCAPE '\' pairs with the backslashes that Like adds.
            var sql = $"""
            SELECT Id, RelativeName, {field.Column} AS MatchedValue
            FROM Relatives
            WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
            ORDER BY RelativeName
            LIMIT @limit
            """;
            var rows = await conn.QueryAsync(new CommandDefinition(
                sql, new { pattern = Like(text), limit }, cancellationToken: ct));
            return Map(rows);
        }, ct);
    }

    public Task<IReadOnlyList<PersonSearchHit>> QuickSearchAsync(string text, int limit,
        CancellationToken ct = default)
    {
        return _db.ReadAsync(async conn =>
        {
            // NULLIF turns an empty name into NULL so COALESCE falls back to ContactEmail; a hit
            // found through SurnameList still shows the name.
            const string sql = """
            SELECT Id, RelativeName,
                   COALESCE(NULLIF(RelativeName,''), ContactEmail) AS MatchedValue
            FROM Relatives
            WHERE (IsTreeAncestor IS NULL OR IsTreeAncestor = 0) AND (
                RelativeName LIKE @pattern ESCAPE '\' OR
                ContactEmail LIKE @pattern ESCAPE '\' OR
                SurnameList  LIKE @pattern ESCAPE '\')
            ORDER BY RelativeName
            LIMIT @limit
            """;
            var rows = await conn.QueryAsync(new CommandDefinition(
                sql, new { pattern = Like(text), limit }, cancellationToken: ct));
            return Map(rows);
        }, ct);
    }

    public Task<IReadOnlyList<PersonSearchHit>> AdvancedSearchAsync(
        IReadOnlyList<SearchCriterion> criteria, bool matchAll, int limit,
        CancellationToken ct = default)
    {
        return _db.ReadAsync(async conn =>
        {
        // Blank criteria are dropped, and if none remain an empty list returns before any query is
        // built.
        var used = criteria.Where(c => !string.IsNullOrWhiteSpace(c.Text)).ToList();
        if (used.Count == 0) return Array.Empty<PersonSearchHit>();

        var p = new DynamicParameters();
        var parts = new List<string>();
        for (var i = 0; i < used.Count; i++)
        {
            // In this regular interpolated string "\\" gives one backslash, the same ESCAPE
            // character the raw strings use.
            parts.Add($"{used[i].Field.Column} LIKE @p{i} ESCAPE '\\'");
            p.Add($"p{i}", Like(used[i].Text));
        }
        p.Add("limit", limit);
        // With two criteria and matchAll false the filter reads "A LIKE @p0 ESCAPE '\' OR B LIKE
        // @p1 ESCAPE '\'", and the parentheses keep that OR under the ancestor filter's AND.
        var glue = matchAll ? " AND " : " OR ";
        var sql = $"""
        SELECT Id, RelativeName, RelativeName AS MatchedValue
        FROM Relatives
        WHERE {TesterOnly} AND ({string.Join(glue, parts)})
        ORDER BY RelativeName
        LIMIT @limit
        """;
        var rows = await conn.QueryAsync(new CommandDefinition(sql, p, cancellationToken: ct));
        return Map(rows);
        }, ct);
    }

    /// <summary>Count of tester people matching the criterion string.</summary>
    public Task<long> CountFieldMatchesAsync(PersonSearchField field, string oldText,
        CancellationToken ct = default)
    {
        return _db.ReadAsync(conn =>
        {
            var sql = $"""
            SELECT COUNT(*) FROM Relatives
            WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
            """;
            return conn.ExecuteScalarAsync<long>(new CommandDefinition(
                sql, new { pattern = Like(oldText) }, cancellationToken: ct));
        }, ct);
    }

    /// <summary>REPLACE-update the matched field. Writes go to the Relatives
    /// table.</summary>
    public Task<long> ReplaceAllAsync(PersonSearchField field, string oldText,
        string newText, CancellationToken ct = default)
    {
        return _db.WriteAsync<long>(async conn =>
        {
            // REPLACE changes every occurrence of oldText within each matched value, and the
            // result is the row count that ExecuteAsync reports.
            var sql = $"""
            UPDATE Relatives
            SET {field.Column} = REPLACE({field.Column}, @oldText, @newText)
            WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
            """;
            return await conn.ExecuteAsync(new CommandDefinition(
                sql, new { oldText, newText, pattern = Like(oldText) }, cancellationToken: ct));
        }, ct);
    }

    /// <summary>
    /// ToList runs the whole enumeration here, inside the read callback.
    /// </summary>
    private static IReadOnlyList<PersonSearchHit> Map(IEnumerable<dynamic> rows) =>
        rows.Select(r => new PersonSearchHit((long)r.Id, (string?)r.RelativeName, (string?)r.MatchedValue)).ToList();

    /// <summary>
    /// Backslashes are escaped first so the ones added for % and _ are not doubled; "5%_a" becomes
    /// "%5\%\_a%", and empty text gives "%%", which matches every non-NULL value.
    /// </summary>
    private static string Like(string text)
    {
        // Escape LIKE wildcards: % and _ literal, matched substring.
        var esc = text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        return "%" + esc + "%";
    }
}
