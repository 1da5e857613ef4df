using Dormedex.Core;
using Dormedex.Core.Import;
using Dormedex.Data.Merge;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Import;

public sealed partial class KitImportWriter
{
    /// <summary>Sources the push protocol knows by codes that not every
    /// database has a row for.</summary>
    private sealed record LateSource(int Id, string Name, string ShortName, string Color,
        int DivideBasePairs, int HasSegmentData);
    /// <summary>
    /// Keyed by the code on the wire. Id is the Sources.Id preferred for the new row.
    /// </summary>
    private static readonly Dictionary<int, LateSource> LateSources = new()
    {
        [VendorSource.Genomelink] = new(8, "Genomelink", "GL", "&h00A08040", 0, 0),
        [VendorSource.LivingDna] = new(9, "LivingDNA", "LD", "&h0000A0A0", 1, 1),
    };

    /// <summary>
    /// Names compare ignoring case and spaces, so "Living DNA" matches "LivingDNA".
    /// </summary>
    private const string SourceByNameSql =
        "SELECT SourceCode FROM Sources WHERE lower(replace(trim(SourceName), ' ', '')) = lower($p0) ORDER BY Id LIMIT 1";

    /// <summary>The source code a pushed kit key files under — the code of the
    /// source known by the late source's name when the backend has one, else
    /// the code the gatherer put on the wire.</summary>
    public Task<int> FileSourceCodeAsync(int defaultCode, CancellationToken ct = default) =>
        LateSources.TryGetValue(defaultCode, out var late)
            ? _db.ReadAsync(conn => Task.FromResult(
                Scalar(conn, SourceByNameSql, late.Name) is { } code ? (int)code : defaultCode), ct)
            : Task.FromResult(defaultCode);

    /// <summary>Makes sure a late source exists before a kit is keyed under its
    /// code. Returns the code to file under: the code of a source already known
    /// by that name, else the late code once its row is added, or null when
    /// another source already holds the code.</summary>
    public Task<int?> EnsureSourceCodeAsync(int defaultCode, CancellationToken ct = default) =>
        LateSources.TryGetValue(defaultCode, out var late)
            ? _db.WriteInTransactionAsync<int?>((conn, _) => Task.FromResult(
                EnsureLateSource(conn, defaultCode, late)), foreignKeys: true, ct)
            : Task.FromResult<int?>(defaultCode);

    private static int? EnsureLateSource(SqliteConnection conn, int defaultCode, LateSource late)
    {
        // a source of the same name files the kit under its own code
        if (Scalar(conn, SourceByNameSql, late.Name) is { } existing)
            return (int)existing;
        // the code is already held by a different source
        if (Scalar(conn, "SELECT COUNT(*) FROM Sources WHERE SourceCode = $p0", defaultCode) > 0)
            return null;
        // The preferred Id is used unless it is already taken. Otherwise the row takes one past
        // the highest Id.
        long newId = Scalar(conn, "SELECT Id FROM Sources WHERE Id = $p0", late.Id) is not null
            ? Scalar(conn, "SELECT coalesce(max(Id), 0) + 1 FROM Sources")!.Value
            : late.Id;
        Execute(conn, """
            INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, NoDelete, DivideBasePairs, HasSegmentData)
            VALUES ($p0, $p1, $p2, $p3, $p4, 0, $p5, $p6)
            """, newId, defaultCode, late.Name, late.ShortName, late.Color,
            late.DivideBasePairs, late.HasSegmentData);
        return defaultCode;
    }

    /// <summary>Adds a late source's row before a kit is keyed under its code,
    /// while no source holds that code.</summary>
    private Task EnsureSourceRowAsync(int source, CancellationToken ct)
    {
        if (!LateSources.TryGetValue(source, out var late)) return Task.CompletedTask;
        return _db.WriteInTransactionAsync<int>((conn, _) =>
        {
            // The row is added only while no source holds the code. The code EnsureLateSource
            // returns is not used here, so the kit stays filed under its own code.
            if (Scalar(conn, "SELECT COUNT(*) FROM Sources WHERE SourceCode = $p0", source) == 0)
                EnsureLateSource(conn, source, late);
            return Task.FromResult(0);
        }, foreignKeys: true, ct);
    }

    /// <summary>Whether the source's segment positions are converted to
    /// megabases at import.</summary>
    private static async Task<bool> DividesBasePairsAsync(SqliteConnection conn, int source, CancellationToken ct)
    {
        var rows = await SqlRows.QueryAsync(conn,
            "SELECT DivideBasePairs FROM Sources WHERE SourceCode = $p0 LIMIT 1", ct, source).ConfigureAwait(false);
        // With no Sources row for the code, positions are stored as given.
        return rows.Count > 0 && SqlRows.IsTrue(rows[0]["DivideBasePairs"]);
    }

    /// <summary>Segment positions in megabases; positions under 1000 are taken
    /// as megabases already.</summary>
    internal static (double Start, double End) ToMegabases(double start, double end) =>
        end >= 1000 ? (Math.Floor(start / 100000) / 10, Math.Floor(end / 100000) / 10) : (start, end);

    private static SqliteCommand Prepare(SqliteConnection conn, string sql, int parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Parameters are named $p0 to $p(n-1), and Bind fills them by index, so the value order
        // must follow the $p numbers in the SQL.
        for (int i = 0; i < parameters; i++)
            cmd.Parameters.Add(new SqliteParameter { ParameterName = "$p" + i });
        return cmd;
    }

    private static void Bind(SqliteCommand cmd, params object?[] values)
    {
        for (int i = 0; i < values.Length; i++)
            cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
    }

    private static void Execute(SqliteConnection conn, string sql, params object?[] values)
    {
        using var cmd = Prepare(conn, sql, values.Length);
        Bind(cmd, values);
        cmd.ExecuteNonQuery();
    }

    private static long? Scalar(SqliteConnection conn, string sql, params object?[] values)
    {
        using var cmd = Prepare(conn, sql, values.Length);
        Bind(cmd, values);
        object? result = cmd.ExecuteScalar();
        // NULL or no row gives null, so callers can test for existence with "is not null".
        return result is null or DBNull ? null : SqlConvert.NullableLong(result);
    }
}
