using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data;

/// <summary>
/// Converges a DORMEDEX database — new or legacy — onto the current schema, and
/// exposes the client schema-info seed. The tables and indexes are taken from
/// the bundled server schema and the client extension script.
///
/// Additive only: an object is created when absent, nothing is dropped or
/// retyped, and existing rows are untouched apart from filling in missing
/// PersonGuid values. The columns a legacy 'Relatives' lacks are added empty.
///
/// Only the tables named in <see cref="V3Tables"/> are taken from the server
/// schema; the client extension objects come from <c>dormedex_client_ext.sql</c>.
/// </summary>
public static partial class DormedexSchemaEnsure
{
    /// <summary>The client schema version this build seeds.</summary>
    public const int ClientSchemaVersion = 1;

    public const string InfoClientSchemaVersion = "ClientSchemaVersion";
    public const string InfoFileGuid = "FileGuid";
    public const string InfoCreatedBy = "CreatedBy";
    public const string InfoCreatedByVersion = "CreatedByVersion";

    // SQLite expression producing a random version-4 GUID string.
    internal const string NewGuidSql =
        "lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))), 2) || '-' || lower(hex(randomblob(6)))";

    // Tables created from the server schema when a file lacks them.
    private static readonly string[] V3Tables =
    [
        "PersonRelationships",
        "AhnentafelPersons",
        "StagingPersonDuplicate",
        "MergeProvenance",
        "PersonIdentityCandidate",
        "PersonTreeAnchor",
        "PersonCommonAncestor",
        "AncestorHub",
        "AncestorHubMember",
    ];

    // Columns added to 'Relatives' when a legacy file lacks them.
    private static readonly (string Name, string Type)[] RelativesColumns =
    [
        ("PersonGuid", "TEXT"),
        ("WikiTreeId", "TEXT"),
        ("FamilySearchId", "TEXT"),
        ("IsTreeAncestor", "INTEGER"),
        ("BirthYear", "INTEGER"),
        ("BirthPlace", "TEXT"),
        ("DeathYear", "INTEGER"),
        ("DeathPlace", "TEXT"),
        ("GivenName", "TEXT"),
        ("Surname", "TEXT"),
        ("BirthDate", "TEXT"),
        ("DeathDate", "TEXT"),
    ];

    /// <summary>
    /// The bundled client extension script.
    /// </summary>
    public static string ClientExtensionSql => DormedexSchema.Load("Dormedex.Data.dormedex_client_ext.sql");

    /// <summary>
    /// Selects the 'Relatives' rows that still lack a PersonGuid.
    /// </summary>
    private const string MissingGuidWhere = "PersonGuid IS NULL OR PersonGuid = ''";

    // Inspects (and, optionally after a backup, converges) <paramref name="db"/>. Reads the
    // live schema through the <see cref="DormedexDatabase"/> contract; the schema changes and
    // the GUID backfill run inside one transaction.
    public static async Task<SchemaEnsureResult> EnsureAsync(DormedexDatabase db,
        bool backup = true, CancellationToken ct = default)
    {
        // The plan is read without writing, so a file already on the current layout gets no backup
        // and no write transaction.
        Plan plan = await db.ReadAsync(conn => PlanAsync(conn, ct), ct).ConfigureAwait(false);

        string? backupPath = null;
        var backfilled = 0;
        if (plan.HasWork)
        {
            if (backup)
                backupPath = await db.BackupAsync(ct).ConfigureAwait(false);

            // CREATE TABLE/INDEX and the GUID backfill fold into one engine
            // transaction, so a crash mid-way leaves either the old shape or
            // the new one.
            backfilled = await db.WriteInTransactionAsync(async (conn, _) =>
            {
                foreach (var sql in plan.Statements)
                    await conn.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct))
                        .ConfigureAwait(false);

                // This runs after the planned statements, so a PersonGuid column added just above
                // already exists here. On a file that lacked the column, every row is filled.
                var filled = await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE Relatives SET PersonGuid = lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))), 2) || '-' || lower(hex(randomblob(6))) WHERE PersonGuid IS NULL OR PersonGuid = ''",
                    cancellationToken: ct)).ConfigureAwait(false);

                // Insert-if-absent keeps an existing FileGuid and version on re-runs, so a file's
                // identity never changes once seeded. DGC_SchemaInfo must exist by this point.
                await SetInfoIfAbsentAsync(conn, InfoClientSchemaVersion,
                    ClientSchemaVersion.ToString(), ct).ConfigureAwait(false);
                await SetInfoIfAbsentAsync(conn, InfoFileGuid, Guid.NewGuid().ToString(), ct)
                    .ConfigureAwait(false);
                return filled;
            }, true, ct).ConfigureAwait(false);
        }

        // The unique PersonGuid index is attempted on its own, outside the
        // transaction above.
        var unique = plan.HasUniqueGuidIndex;
        // The unique index stays outside the transaction because it fails when PersonGuid values
        // already collide. A failure here must not roll back the columns, tables and backfill.
        if (!unique)
            unique = await TryCreateUniqueGuidIndexAsync(db, ct).ConfigureAwait(false);

        // A unique-index failure is non-fatal by design.
        return new SchemaEnsureResult(plan.Added, backfilled, backupPath, unique);
    }

    /// <summary>Reads one SchemaInfo value; null when absent or seedless.</summary>
    public static Task<string?> GetInfoAsync(DormedexDatabase db,
        string key, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // A file without DGC_SchemaInfo reads as null instead of raising a missing-table
            // error.
            if (await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='DGC_SchemaInfo'",
                        cancellationToken: ct)).ConfigureAwait(false) == 0)
                return null;
            return await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition("SELECT Value FROM DGC_SchemaInfo WHERE Key = @key",
                    new { key },
                    cancellationToken: ct)).ConfigureAwait(false);
        }, ct);

    /// <summary>Upserts one SchemaInfo value.</summary>
    public static Task SetInfoAsync(DormedexDatabase db, string key, string value,
        CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, tx) =>
        {
            // Delete-then-insert works as an upsert without needing a unique constraint on Key.
            // The transaction keeps the pair atomic.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "DELETE FROM DGC_SchemaInfo WHERE Key = @key; INSERT INTO DGC_SchemaInfo (Key, Value) VALUES (@key, @value);",
                    new { key, value }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, true, ct);

    private static Task SetInfoIfAbsentAsync(SqliteConnection conn, string key, string value,
        CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO DGC_SchemaInfo (Key, Value) SELECT @key, @value WHERE NOT EXISTS (SELECT 1 FROM DGC_SchemaInfo WHERE Key = @key)",
            new { key, value }, cancellationToken: ct));

    /// <summary>
    /// Builds the ordered statement list: Relatives columns first, then server tables and indexes
    /// in schema-file order, then the client script.
    /// </summary>
    private static async Task<Plan> PlanAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Case-insensitive, as SQLite object and column names are.
        var objects = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT name FROM sqlite_master WHERE type IN ('table','index')",
                cancellationToken: ct)).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Column names, compared case-insensitively like objects.
        var relativeCols = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT name FROM pragma_table_info('Relatives')",
                cancellationToken: ct)).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var statements = new List<string>();
        var added = new List<string>();

        foreach (var (name, type) in RelativesColumns)
            if (!relativeCols.Contains(name))
            {
                statements.Add($"ALTER TABLE Relatives ADD COLUMN {name} {type}");
                added.Add($"Relatives.{name}");
            }

        var v3 = V3Tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The file is scanned line by line, so only a CREATE written on one line is recognised.
        // TrimEntries strips indentation and '\r' so the ^ anchors can match.
        foreach (var line in DormedexSchema.SchemaSql.Split('\n',
                     StringSplitOptions.TrimEntries))
        {
            var create = CreateTable().Match(line);
            if (create.Success)
            {
                var name = create.Groups["name"].Value;
                if (v3.Contains(name) && !objects.Contains(name))
                {
                    // Only the header is rewritten and the column list is kept, e.g. "CREATE TABLE
                    // AncestorHub (" becomes "CREATE TABLE IF NOT EXISTS AncestorHub (".
                    statements.Add(CreateTable().Replace(line, "CREATE TABLE IF NOT EXISTS ${name} ", 1));
                    added.Add(name);
                }
                continue;
            }

            var index = CreateIndex().Match(line);
            // Unique indexes are never planned here, so a duplicate-key failure cannot abort the
            // transaction.
            if (!index.Success || index.Groups["unique"].Success) continue;
            var indexName = index.Groups["name"].Value;
            var indexTable = index.Groups["table"].Value;
            // Non-unique indexes on the V3 tables, plus the two id-column
            // indexes on 'Relatives'.
            bool coupled = v3.Contains(indexTable)
                || (indexTable.Equals("Relatives", StringComparison.OrdinalIgnoreCase)
                    && indexName is "WikiTreeIdIdx" or "FamilySearchIdIdx");
            // An index whose table is created earlier in this list is ordered after that CREATE
            // TABLE, because both follow schema-file order.
            if (coupled && !objects.Contains(indexName))
            {
                statements.Add(CreateIndex().Replace(line, "CREATE INDEX IF NOT EXISTS ${name} on ${table} ", 1));
                added.Add(indexName);
            }
        }

        // Only IF NOT EXISTS objects are counted. That lets the whole script run again when any
        // one of them is missing, while objects already present are skipped.
        var clientNames = ExtObject().Matches(ClientExtensionSql)
            .Select(m => m.Groups["name"].Value);
        var missingClient = clientNames.Where(name => !objects.Contains(name)).ToList();
        if (missingClient.Count > 0)
        {
            statements.Add(ClientExtensionSql);
            added.AddRange(missingClient);
        }

        // This short-circuits when the column is absent, because counting on a missing column
        // would fail. The column is then planned as an addition, which already gives HasWork.
        var missingGuids = relativeCols.Contains("PersonGuid")
            && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"SELECT COUNT(*) FROM Relatives WHERE {MissingGuidWhere}",
                cancellationToken: ct)).ConfigureAwait(false) > 0;

        // The unique index is detected by name only.
        return new Plan(statements, added, missingGuids,
            HasUniqueGuidIndex: objects.Contains("PersonGuidIdx"));
    }

    // A plain CREATE TABLE line of the server schema.
    [GeneratedRegex(@"^CREATE TABLE (?<name>\w+) ", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTable();

    // A plain CREATE [UNIQUE] INDEX line of the server schema.
    [GeneratedRegex(@"^CREATE (?<unique>UNIQUE )?INDEX (?<name>\w+) on (?<table>\w+) ", RegexOptions.IgnoreCase)]
    private static partial Regex CreateIndex();

    // An object the client extension script creates, table or index.
    [GeneratedRegex(@"CREATE (?:UNIQUE )?(?:TABLE|INDEX) IF NOT EXISTS (?<name>\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex ExtObject();

    /// <summary>
    /// Returns false on any SqliteException, such as existing duplicate PersonGuid values.
    /// </summary>
    private static async Task<bool> TryCreateUniqueGuidIndexAsync(DormedexDatabase db,
        CancellationToken ct)
    {
        try
        {
            await db.WriteAsync(async conn =>
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE UNIQUE INDEX IF NOT EXISTS PersonGuidIdx on Relatives (PersonGuid)",
                    cancellationToken: ct)).ConfigureAwait(false);
                return 0;
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private sealed record Plan(
        List<string> Statements,
        List<string> Added,
        bool MissingGuids,
        bool HasUniqueGuidIndex)
    {
        /// <summary>
        /// Missing GUIDs alone still count as work, even with no schema statements.
        /// </summary>
        public bool HasWork => Statements.Count > 0 || MissingGuids;
    }
}
