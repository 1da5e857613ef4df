using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Merge;

/// <summary>
/// Raw-SQL row helpers for the merge engine. The engine needs a table's exact column shape and
/// exact value — written without any schema or value translation — so it cannot go through
/// <see cref="GeneDataContext.ExecuteAsync"/>, which maps UTC through the persisted mirror, and
/// it cannot reuse <see cref="GeneRow"/>, which allows one key per table. Column names are
/// interpolated (the caller's table names are fixed identifiers, never user input).
/// </summary>
internal static class SqlRows
{
    public static async Task<List<Dictionary<string, object?>>> QueryAsync(SqliteConnection conn, string sql, CancellationToken ct, params object?[] args)
    {
        // Positional arguments bind as $p0, $p1, … in order, so the SQL must use those names.
        await using var cmd = Command(conn, sql, args);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An empty result gives an empty list, never null.
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Keys keep the reader's exact column names. If a result repeats a column name, the
            // later column overwrites the earlier one.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);  // SQLite storage class: long / double / string / null
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Reads every row and keeps only the first. Returns null when nothing matches.
    /// </summary>
    public static async Task<Dictionary<string, object?>?> QuerySingleAsync(SqliteConnection conn, string sql, CancellationToken ct, params object?[] args)
        => (await QueryAsync(conn, sql, ct, args).ConfigureAwait(false)).FirstOrDefault();

    public static async Task<long> ScalarAsync(SqliteConnection conn, string sql, CancellationToken ct, params object?[] args)
    {
        await using var cmd = Command(conn, sql, args);
        return SqlConvert.Long(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    public static async Task<int> ExecuteAsync(SqliteConnection conn, string sql, CancellationToken ct, params object?[] args)
    {
        await using var cmd = Command(conn, sql, args);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public static Task<int> InsertAsync(SqliteConnection conn, string table, Dictionary<string, object?> row, CancellationToken ct)
    {
        // This key order sets both the column list and the $p index. Value i must go with column
        // i.
        var cols = row.Keys.ToList();
        var sql = $"INSERT INTO \"{table}\" ({string.Join(", ", cols.Select(c => "\"" + c + "\""))}) " +
                  $"VALUES ({string.Join(", ", cols.Select((_, i) => $"$p{i}"))})";
        // Values are pulled in the same order as cols, so each $p{i} lands in its own column.
        return ExecuteAsync(conn, sql, ct, cols.Select(c => row[c]).ToArray());
    }

    /// <summary>
    /// Parameter names here must match the $p{i} names InsertAsync writes into its SQL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection conn, string sql, object?[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // null becomes DBNull (SQLite NULL); every other value is bound as it is.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue($"$p{i}", args[i] ?? DBNull.Value);
        return cmd;
    }

    // --- snapshot codec ---

    /// <summary>Encode a driver row for the snapshot. Values are the SQLite storage classes the
    /// engine already works in — long, double, string, null — which serialize exactly.</summary>
    public static JsonObject ToJson(Dictionary<string, object?> row)
    {
        var o = new JsonObject();
        // Any value other than long, double, string or null throws. This fails the whole row
        // rather than writing a partial one.
        foreach (var (k, v) in row)
            o[k] = v switch
            {
                null => null,
                long l => JsonValue.Create(l),
                double d => JsonValue.Create(d),
                string s => JsonValue.Create(s),
                // Anything else means the engine grew a reader that hands back a value it then
                // writes into a snapshot — say so loudly rather than dropping the field.
                _ => throw new NotSupportedException($"Column {k} holds a {v.GetType().Name}, which a merge snapshot cannot store."),
            };
        return o;
    }

    /// <summary>
    /// Array order follows the input rows.
    /// </summary>
    public static JsonArray ToJson(IEnumerable<Dictionary<string, object?>> rows)
        => new([.. rows.Select(ToJson)]);

    /// <summary>Decode a snapshot row: an object keyed by column name. Numbers come back as long
    /// (or double), booleans as 1/0, and anything that is not a number, string or boolean as null.</summary>
    public static Dictionary<string, object?> FromJson(JsonElement json)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        // EnumerateObject throws unless the element is a JSON object. A repeated property name
        // keeps its last value.
        foreach (var prop in json.EnumerateObject())
            row[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : (object)prop.Value.GetDouble(),
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                _ => null,
            };
        return row;
    }

    /// <summary>null or all-whitespace — the empties that must not be copied over real data.</summary>
    public static bool IsBlank(object? value) => value is null || (value is string s && string.IsNullOrWhiteSpace(s));

    /// <summary>SQLite truthiness: a non-zero number (or the string "true" or "1").</summary>
    public static bool IsTrue(object? value) => value is long l ? l != 0 : value is double d ? d != 0 : value is string s && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
}
