/*
 * Reads surname-matched ancestor rows for the relatives linked to one profile, and loads a map
 * from group names to colors. GetAncestorsBySurnameAsync runs one query through _db.ReadAsync and
 * maps each dynamic row to a SurnameAncestorRow record. LoadGroupColorsAsync works on a connection
 * passed in by its caller and returns hex color strings keyed by group name.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Reference;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    // ===== Surname search ===================================================

    public Task<IReadOnlyList<SurnameAncestorRow>> GetAncestorsBySurnameAsync(long profileId, string stdSurname, CancellationToken ct = default)
        => _db.ReadAsync<IReadOnlyList<SurnameAncestorRow>>(async conn =>
        {
            // The join on ProfileToRelative keeps only relatives tied to the given profile. Rows
            // are ordered by relative name, then by Seq, and anything past 5000 rows is not
            // returned.
            const string sql = """
                SELECT a.RelativeId, p.RelativeName, a.Name AS AncestorName,
                       a.BirthYear, a.BirthPlace, a.DeathYear, a.DeathPlace, a.GroupName
                FROM Ahnentafels a
                JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId
                JOIN Relatives p ON p.Id = a.RelativeId
                WHERE a.StdSurname = @stdSurname
                ORDER BY p.RelativeName, a.Seq
                LIMIT 5000
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { profileId, stdSurname }, cancellationToken: ct));
            // A null relative name falls back to "#" plus the id, so id 42 becomes "#42". A null
            // ancestor name becomes an empty string, while places and group name stay nullable.
            return rows.Select(r => new SurnameAncestorRow(
                RelativeId: (long)r.RelativeId,
                RelativeName: (string)r.RelativeName ?? $"#{r.RelativeId}",
                AncestorName: (string)r.AncestorName ?? "",
                BirthYear: SqlConvert.NullableLong(r.BirthYear),
                BirthPlace: (string?)r.BirthPlace,
                DeathYear: SqlConvert.NullableLong(r.DeathYear),
                DeathPlace: (string?)r.DeathPlace,
                GroupName: (string?)r.GroupName)).ToList();
        }, ct);

    private static async Task<IReadOnlyDictionary<string, string>> LoadGroupColorsAsync(DbConnection conn, CancellationToken ct)
    {
        const string sql = "SELECT GroupName, ColorMe FROM GroupColors WHERE GroupName IS NOT NULL AND ColorMe IS NOT NULL";
        var rows = await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct));

        // Keys ignore case, so rows for "North" and "NORTH" share one entry and the later row read
        // wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            string group = r.GroupName;
            DormedexColor? color = DormedexColor.TryParse((string)r.ColorMe);
            // Rows with an empty group name or a color that fails to parse are skipped. Stored
            // values take whatever form ToHex produces.
            if (!string.IsNullOrEmpty(group) && color is { } c) result[group] = c.ToHex();
        }
        // Callers see the read-only interface, though the underlying object stays a mutable
        // Dictionary.
        return result;
    }
}
