/*
 * Reads people from the Relatives table through the database's ReadAsync wrapper, mapping Dapper's
 * dynamic rows by hand into model records. GetByIdAsync loads one full row. SearchTestersAsync
 * returns one page of summaries and CountTestersAsync counts the matching rows. Both use the same
 * WHERE fragment, so a page and its total see the same rows.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

public sealed class PersonRepository : IPersonRepository
{
    private readonly DormedexDatabase _db;

    public PersonRepository(DormedexDatabase db) => _db = db;

    public Task<DormedexPerson?> GetByIdAsync(long id, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            const string sql = """
                SELECT Id, RelativeName, Sex, MaternalHaplogroup, PaternalHaplogroup, Ethnicity,
                       SurnameList, FamilyLocations, ContactName, ContactEmail, Status, StatusDate,
                       DataSource, PersonGuid, WikiTreeId, FamilySearchId, IsTreeAncestor,
                       BirthYear, BirthPlace, DeathYear, DeathPlace
                FROM Relatives WHERE Id = @id
                """;
            var r = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(sql, new { id }, cancellationToken: ct));
            // A missing id yields null instead of an exception.
            if (r is null) return null;
            return new DormedexPerson(
                (long)r.Id,
                (string)r.RelativeName,
                (string?)r.Sex,
                (string?)r.MaternalHaplogroup,
                (string?)r.PaternalHaplogroup,
                (string?)r.Ethnicity,
                (string?)r.SurnameList,
                (string?)r.FamilyLocations,
                (string?)r.ContactName,
                (string?)r.ContactEmail,
                (long?)r.Status,
                (string?)r.StatusDate,
                (long?)r.DataSource,
                (string?)r.PersonGuid,
                (string?)r.WikiTreeId,
                (string?)r.FamilySearchId,
                ProfileRepository.ToBool(r.IsTreeAncestor),
                (long?)r.BirthYear,
                (string?)r.BirthPlace,
                (long?)r.DeathYear,
                (string?)r.DeathPlace);
        }, ct);

    private const string TesterFilter = """
        (IsTreeAncestor IS NULL OR IsTreeAncestor = 0) AND (@name IS NULL OR RelativeName LIKE @name ESCAPE '\')
        """;

    public Task<IReadOnlyList<DormedexPersonSummary>> SearchTestersAsync(
        string? nameFilter, int offset, int limit, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<DormedexPersonSummary>>(async conn =>
        {
            // Only the constant TesterFilter is spliced into the SQL text. The name, limit and
            // offset stay bound parameters. ORDER BY gives OFFSET a defined order to skip through.
            var sql = $"""
                SELECT Id, RelativeName, Sex, Status, DataSource, ContactEmail
                FROM Relatives
                WHERE {TesterFilter}
                ORDER BY RelativeName
                LIMIT @limit OFFSET @offset
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { name = ToLikePattern(nameFilter), limit, offset }, cancellationToken: ct));
            return rows.Select(r => new DormedexPersonSummary(
                (long)r.Id,
                (string)r.RelativeName,
                (string?)r.Sex,
                SqlConvert.NullableLong(r.Status),
                SqlConvert.NullableLong(r.DataSource),
                (string?)r.ContactEmail)).ToList();
        }, ct);

    public Task<long> CountTestersAsync(string? nameFilter, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var sql = $"SELECT COUNT(*) FROM Relatives WHERE {TesterFilter}";
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new { name = ToLikePattern(nameFilter) }, cancellationToken: ct));
        }, ct);

    private static string? ToLikePattern(string? nameFilter)
    {
        // Null, empty or whitespace-only input returns null, which makes @name IS NULL true and
        // matches every tester.
        if (string.IsNullOrWhiteSpace(nameFilter)) return null;
        // Backslashes are doubled first so the escapes added for % and _ are not doubled again;
        // for example " a%_b\c " becomes "a\%\_b\\c".
        var escaped = nameFilter.Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        // Wrapping in % makes the filter a substring match, so "a\%\_b\\c" is bound as
        // "%a\%\_b\\c%".
        return $"%{escaped}%";
    }
}
