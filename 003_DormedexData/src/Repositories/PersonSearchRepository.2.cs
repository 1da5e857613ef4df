using System.Data;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Search;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Global person search and bulk replace. Every query leaves out the synthetic
/// root (<c>IsTreeAncestor = 1</c> is the generation-01 root person).
/// <c>RelativeID&lt;0</c> (self rows) is NOT excluded. Text values are passed as Dapper
/// named parameters. LIKE wildcards in the caller's text are escaped, so the search is a
/// literal substring match.
/// </summary>
public sealed class PersonSearchRepository(DormedexDatabase db) : IPersonSearchRepository
{
    /// <summary>
    /// Rows with a null IsTreeAncestor count as testers, so a plain "= 0" test would drop them from
    /// every search and replace.
    /// </summary>
    private const string TesterOnly = "(IsTreeAncestor IS NULL OR IsTreeAncestor = 0)";

    /// <summary>Single-field search, returning the matched field value in
    /// <see cref="PersonSearchHit.MatchedValue"/>.</summary>
    public Task<IReadOnlyList<PersonSearchHit>> SearchAsync(
        PersonSearchField field, string text, int limit, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // The column name is spliced into the SQL text, so it must come from
            // PersonSearchField; only the pattern and limit are bound parameters.
            var sql = $"""
                SELECT Id, RelativeName, {field.Column} AS MatchedValue
                FROM Person
                WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
                ORDER BY RelativeName
                LIMIT @limit
                """;
            var rows = await conn.QueryAsync(
                new CommandDefinition(sql, new { pattern = Like(text), limit }, cancellationToken: ct));
            return Map(rows);
        }, ct);

    /// <summary>Quick Search over name, surname list and email.</summary>
    public Task<IReadOnlyList<PersonSearchHit>> QuickSearchAsync(string text, int limit, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // MatchedValue falls back to ContactEmail when the name is null or empty, so a hit
            // found by email still shows something readable.
            const string sql = """
                SELECT Id, RelativeName,
                       COALESCE(NULLIF(RelativeName,''), ContactEmail) AS MatchedValue
                FROM Person
                WHERE (IsTreeAncestor IS NULL OR IsTreeAncestor = 0) AND (
                    RelativeName LIKE @pattern ESCAPE '\' OR
                    ContactEmail LIKE @pattern ESCAPE '\' OR
                    SurnameList  LIKE @pattern ESCAPE '\')
                ORDER BY RelativeName
                LIMIT @limit
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { pattern = Like(text), limit }, cancellationToken: ct));
            return Map(rows);
        }, ct);

    /// <summary>Advanced Search, the non-blank criteria ANDed or ORed. The field name comes
    /// from <see cref="PersonSearchField"/>; the text values are parameterized.</summary>
    public Task<IReadOnlyList<PersonSearchHit>> AdvancedSearchAsync(
        IReadOnlyList<SearchCriterion> criteria, bool matchAll, int limit, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // Blank or whitespace criteria are dropped before building SQL; if none remain, the
            // result is empty rather than every person.
            var active = criteria.Where(c => !string.IsNullOrWhiteSpace(c.Text)).ToList();
            if (active.Count == 0)
            {
                return (IReadOnlyList<PersonSearchHit>)[];
            }

            var p = new DynamicParameters();
            var terms = new List<string>();
            for (var i = 0; i < active.Count; i++)
            {
                // Each criterion gets its own numbered parameter (p0, p1, ...) so values never
                // collide, and the outer parentheses keep an OR chain from escaping the tester
                // filter.
                terms.Add($"{active[i].Field.Column} LIKE @p{i} ESCAPE '\\'");
                p.Add($"p{i}", Like(active[i].Text));
            }

            p.Add("limit", limit);
            var combinator = matchAll ? " AND " : " OR ";
            var sql = $"""
                SELECT Id, RelativeName, RelativeName AS MatchedValue
                FROM Person
                WHERE {TesterOnly} AND ({string.Join(combinator, terms)})
                ORDER BY RelativeName
                LIMIT @limit
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, p, cancellationToken: ct));
            return Map(rows);
        }, ct);

    /// <summary>Number of people whose field contains the text.</summary>
    public Task<long> CountFieldMatchesAsync(PersonSearchField field, string oldText, CancellationToken ct = default)
        => db.ReadAsync(conn => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
             SELECT COUNT(*) FROM Person
             WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
             """,
            new { pattern = Like(oldText) }, cancellationToken: ct)), ct);

    /// <summary>Find &amp; Replace one field across all people with <c>REPLACE()</c> +
    /// <c>LIKE</c>: only rows that contain <c>oldText</c> get their value replaced.
    /// Returns rows affected.</summary>
    public Task<long> ReplaceAllAsync(
        PersonSearchField field, string oldText, string newText, CancellationToken ct = default)
        => db.WriteAsync<long>(async conn =>
        {
            // REPLACE is case-sensitive while SQLite LIKE ignores ASCII case, so a row can match
            // the filter and still be counted as affected with its value unchanged.
            var sql = $"""
                UPDATE Person
                SET {field.Column} = REPLACE({field.Column}, @oldText, @newText)
                WHERE {TesterOnly} AND {field.Column} LIKE @pattern ESCAPE '\'
                """;
            return await conn.ExecuteAsync(new CommandDefinition(
                sql, new { oldText, newText, pattern = Like(oldText) }, cancellationToken: ct));
        }, ct);

    /// <summary>
    /// Map assumes RelativeName is never null; a null name would fail the string cast while
    /// MatchedValue may be null.
    /// </summary>
    private static IReadOnlyList<PersonSearchHit> Map(IEnumerable<dynamic> rows)
        => rows.Select(r => new PersonSearchHit(Id: (long)r.Id, RelativeName: (string)r.RelativeName, MatchedValue: (string?)r.MatchedValue)).ToList();

    private static string Like(string text)
    {
        // The backslash is doubled first; escaping it after % and _ would double the escape
        // characters those replacements just added. For example, "50%_a" becomes "%50\%\_a%".
        var escaped = text.Replace("\\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
        return "%" + escaped + "%";
    }
}
