using System.Data.Common;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Data;

/// <summary>
/// The open DORMEDEX database: a file holding the family tree (people,
/// relationships) and app settings, in unencrypted SQLite.
/// Open one, use it, dispose it.
///
/// Concurrency rules this class enforces for every caller:
/// 1. All writes go through <see cref="WriteAsync{T}"/>, which serialises
///    them on an in-process mutex — one writer at a time. Cross-process
///    contention is handled by <c>busy_timeout</c> plus WAL mode.
/// 2. All non-mutating queries go through <see cref="ReadAsync{T}"/>, which
///    opens a fresh connection and never takes the writer mutex.
/// </summary>
public sealed class DormedexDatabase : IAsyncDisposable
{
    private readonly string _connectionString;
    private readonly ILogger _log;

    /// <summary>Full path of the database file.</summary>
    public string FilePath { get; }

    /// <summary>True when opened with <see cref="OpenReadOnlyAsync"/>.</summary>
    public bool IsReadOnly { get; }

    private readonly SemaphoreSlim _writerLock = new SemaphoreSlim(1, 1);

    private DormedexDatabase(string filePath, ILogger? log, bool readOnly = false)
    {
        FilePath = Path.GetFullPath(filePath);
        IsReadOnly = readOnly;
        _log = log ?? NullLogger.Instance;
        // Pooling stays on so each ReadAsync/WriteAsync call reuses a physical connection instead
        // of reopening the file; DisposeAsync clears this pool.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Pooling = true,
            ForeignKeys = true,
            DefaultTimeout = 30,
            // Read-only opens use Mode=ReadOnly so SQLite itself rejects
            // any write on these connections.
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    /// <summary>
    /// Open an existing DORMEDEX database file, validating that it is a plain
    /// (unencrypted) SQLite database and that it has the DORMEDEX schema at a
    /// supported version.
    /// </summary>
    public static async Task<DormedexDatabase> OpenAsync(
        string filePath, ILogger? log = null, CancellationToken ct = default)
    {
        // Checked up front because the ReadWriteCreate mode would otherwise silently create an
        // empty file at a wrong path.
        if (!File.Exists(filePath))
        {
            throw new DormedexDatabaseException(DormedexDatabaseProblem.FileNotFound, $"Database file not found: {filePath}");
        }

        // The header check runs before any connection opens, so an encrypted or foreign file is
        // rejected without SQLite touching it or writing a WAL beside it.
        ValidateSqliteHeader(filePath);

        var db = new DormedexDatabase(filePath, log);
        try
        {
            await db.ValidateDormedexSchemaAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Dispose on failure so the pooled connection from the schema probe does not keep the
            // file handle open after the exception reaches the caller.
            await db.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        db._log.LogInformation("Opened DORMEDEX database {Path}", db.FilePath);
        return db;
    }

    /// <summary>
    /// Open an existing DORMEDEX database file read-only — for callers who only
    /// need to read data and don't want any chance of accidentally writing
    /// to the file. The connection is opened with <c>Mode=ReadOnly</c>, so
    /// SQLite itself rejects any write attempts at the engine level, and
    /// <see cref="WriteAsync{T}"/> refuses to run on this handle.
    /// </summary>
    public static async Task<DormedexDatabase> OpenReadOnlyAsync(
        string filePath, ILogger? log = null, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
        {
            throw new DormedexDatabaseException(DormedexDatabaseProblem.FileNotFound, $"Database file not found: {filePath}");
        }

        ValidateSqliteHeader(filePath);

        // Mode=ReadOnly needs the file to exist already; the File.Exists check above gives a
        // clearer error than SQLite's open failure.
        var db = new DormedexDatabase(filePath, log, readOnly: true);
        try
        {
            await db.ValidateDormedexSchemaAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await db.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        db._log.LogInformation("Opened DORMEDEX database {Path} (read-only)", db.FilePath);
        return db;
    }

    /// <summary>
    /// Create a brand-new, fully populated (empty) tree file at
    /// <paramref name="filePath"/>. The file must not already exist.
    /// </summary>
    public static async Task<DormedexDatabase> CreateNewAsync(
        string filePath, ILogger? log = null, CancellationToken ct = default)
    {
        // This check and the later create are not atomic; another process could create the file in
        // between, and the failure path below would then delete it.
        if (File.Exists(filePath))
        {
            throw new DormedexDatabaseException(DormedexDatabaseProblem.FileAlreadyExists, $"A file already exists at: {filePath}");
        }

        var db = new DormedexDatabase(filePath, log);
        try
        {
            // Goes through WriteAsync so even creation holds the writer mutex; the connection
            // opening with ReadWriteCreate is what actually creates the file.
            await db.WriteAsync(async conn =>
            {
                // One transaction around schema and seed, so a failure in either leaves no partly
                // built tables to commit.
                await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
                await ExecuteBatchAsync(conn, DormedexSchema.SchemaSql, ct).ConfigureAwait(false);
                await ExecuteBatchAsync(conn, DormedexSchema.SeedSql, ct).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return 0;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Roll back the half-created file on any failure — schema, seed,
            // or commit — so a retry can re-create it cleanly instead of
            // tripping FileAlreadyExists.
            db._log.LogError(ex, "Failed creating new DORMEDEX database {Path}; rolling back file", db.FilePath);
            await db.DisposeAsync().ConfigureAwait(false);
            // Clears every pool, not just this file's, so no pooled handle holds the file when
            // File.Delete runs; on Windows a held handle would make the delete fail.
            SqliteConnection.ClearAllPools();
            if (File.Exists(filePath)) File.Delete(filePath);
            throw;
        }

        db._log.LogInformation("Created new v{Version} DORMEDEX database {Path}", DormedexSchema.CurrentVersion, db.FilePath);
        return db;
    }

    // ---------------- query helpers ----------------

    /// <summary>
    /// Run a non-mutating query on a fresh short-lived connection
    /// (foreign keys on, busy timeout). Never takes the writer mutex — reads
    /// must never be serialised behind writes. <c>query</c> must not mutate
    /// anything; for writes use <see cref="WriteAsync{T}"/>.
    /// </summary>
    public async Task<T> ReadAsync<T>(
        Func<SqliteConnection, Task<T>> query, CancellationToken ct = default)
    {
        // A new connection per call keeps reads independent of the writer mutex; under WAL,
        // readers see the last committed state while a write runs.
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        return await query(conn).ConfigureAwait(false);
    }

    /// <summary>
    /// The single write path. Holds the in-process writer mutex for the
    /// whole call and runs <c>work</c> on a fresh connection (foreign keys
    /// on → cascade deletes work; WAL on).
    /// </summary>
    public async Task<T> WriteAsync<T>(
        Func<SqliteConnection, Task<T>> work, CancellationToken ct = default)
    {
        // Checked before taking the mutex, so a read-only handle fails at once instead of queueing
        // behind other writers.
        if (IsReadOnly)
        {
            throw new DormedexDatabaseException(
                DormedexDatabaseProblem.ReadOnly,
                "This database was opened read-only; writes are not permitted.");
        }
        // Cancellation while waiting throws before the try, so Release is never called for a lock
        // that was not taken.
        await _writerLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
            return await work(conn).ConfigureAwait(false);
        }
        finally
        {
            _writerLock.Release();
        }
    }

    // ---------------- lifecycle ----------------

    /// <summary>
    /// Flush the WAL into the main file and take a file-level backup
    /// next to it, named <c>&lt;file&gt;.yyyyMMdd-HHmmss.bak</c> (full copy →
    /// restore = copy file back). Returns the backup's path.
    /// </summary>
    public async Task<string> BackupAsync(CancellationToken ct = default)
    {
        if (IsReadOnly)
        {
            throw new DormedexDatabaseException(
                DormedexDatabaseProblem.ReadOnly,
                "This database was opened read-only; BackupAsync requires write access for the WAL checkpoint.");
        }
        // The checkpoint runs under the writer mutex so no in-process write can land in the WAL
        // between the flush and the copy; other processes can still write.
        await WriteAsync(async conn =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);

        // Local time at second resolution: two backups within the same second produce the same
        // name, and overwrite: false then makes File.Copy throw.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var bakPath = FilePath + "." + stamp + ".bak";
        File.Copy(FilePath, bakPath, overwrite: false);
        _log.LogInformation("Backed up database to {BackupPath}", bakPath);
        return bakPath;
    }

    // ---------------- connections ----------------

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Runs on every new connection because busy_timeout is per connection; journal_mode=WAL
        // persists in the file, so repeating it costs little.
        await using var pragma = conn.CreateCommand();
        // WAL is switched on for read-write opens. Read-only opens skip the
        // journal_mode pragma, since changing it would need to write to the
        // file.
        pragma.CommandText = IsReadOnly
            ? "PRAGMA busy_timeout=30000;"
            : "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;";
        await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return conn;
    }

    /// <summary>Reject stray encrypted files early with a helpful message
    /// (old Xojo DORMEDEX had an encrypted DB).</summary>
    private static void ValidateSqliteHeader(string filePath)
    {
        Span<byte> header = stackalloc byte[16];
        using var fs = File.OpenRead(filePath);
        // The first 16 bytes of a plain SQLite file are this fixed magic string including its
        // trailing NUL; a file shorter than 16 bytes is rejected as well.
        if (fs.Read(header) < 16 || !header.SequenceEqual("SQLite format 3\0"u8))
        {
            throw new DormedexDatabaseException(
                DormedexDatabaseProblem.NotSqliteOrEncrypted,
                "This file is not a plain SQLite database. If it is a database " +
                "from the original (Xojo) DORMEDEX, it is encrypted — open it once in " +
                "DORMEDEX 2026r2 or later to convert it to the new unencrypted format, " +
                "then try again.");
        }
    }

    private async Task ValidateDormedexSchemaAsync(CancellationToken ct)
    {
        // Uses ReadAsync, not WriteAsync, so validation works on read-only handles and never takes
        // the writer mutex.
        await ReadAsync(async conn =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT name FROM sqlite_master WHERE type='table' " +
                "AND name IN ('Settings','Person','ProfileToRelative','Relatives')";
            // Case-insensitive because SQLite table names are case-insensitive, so 'person'
            // created by another tool still matches.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false)) names.Add(reader.GetString(0));
            }
            var hasSettings = names.Contains("Settings");
            // A database with the DORMEDEX-shaped Settings table but none of
            // our v3 tables is just "not one of ours" — the same answer
            // an empty / unrelated SQLite file gets. Only report the
            // older-schema error when we actually found an older-schema
            // marker (the Relatives table).
            if (!hasSettings || !names.Contains("Person") || !names.Contains("ProfileToRelative"))
            {
                if (hasSettings && names.Contains("Relatives"))
                {
                    throw new DormedexDatabaseException(
                        DormedexDatabaseProblem.UnsupportedVersion,
                        "This DORMEDEX database is on an older schema. Open it once in DORMEDEX 2026r2 or later to migrate it to " +
                        $"version {DormedexSchema.CurrentVersion}, then try again.");
                }
                throw new DormedexDatabaseException(
                    DormedexDatabaseProblem.NotADormedexDatabase,
                    "This SQLite file does not contain DORMEDEX tables.");
            }
            return 0;
        }, ct).ConfigureAwait(false);
    }

    private static async Task ExecuteBatchAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // Any WriteAsync call after this point throws ObjectDisposedException from the semaphore.
        _writerLock.Dispose();

        // Drop this handle's pooled connections before the caller does any
        // file teardown: on Windows pooled connections keep the main- and
        // WAL-file handles open, which blocks renaming/overwriting the files.
        // The pool is keyed by connection string, so clearing via a throwaway
        // instance clears all pooled connections for this file path.
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Why an open/create of the database file failed.
/// </summary>
public enum DormedexDatabaseProblem
{
    FileNotFound,
    FileAlreadyExists,
    /// <summary>Not a SQLite file at all (empty, garbage, or an encrypted Xojo DB).</summary>
    NotSqliteOrEncrypted,
    /// <summary>SQLite, but missing the DORMEDEX tables.</summary>
    NotADormedexDatabase,
    /// <summary>DORMEDEX tables present but an older/unsupported schema version.</summary>
    UnsupportedVersion,
    /// <summary>Write attempted on a <see cref="DormedexDatabase.OpenReadOnlyAsync"/> handle.</summary>
    ReadOnly,
}
