using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Data
{
    /// <summary>
    /// Handle to a single DORMEDEX database file.
    /// The database is PLAIN: standard SQLite, no encryption, no connection key — the file can
    /// be opened with any SQLite tool. Writes are serialized through one async gate so the
    /// single-writer model matches what SQLite expects; reads run concurrently.
    /// Dispose (or await using) this when the file is closed.
    /// </summary>
    public sealed class DormedexDatabase : System.IAsyncDisposable
    {
        private readonly string _connectionString;
        /// <summary>
        /// Differs from the main string only in ForeignKeys; since pools are keyed by connection
        /// string, each gets its own pool.
        /// </summary>
        private readonly string _noForeignKeysConnectionString;
        private readonly ILogger _log;
        /// <summary>
        /// Initial and maximum count 1: at most one write delegate runs at a time on this handle.
        /// Reads never take it.
        /// </summary>
        private readonly SemaphoreSlim _writerLock = new(1, 1);

        public string FilePath { get; }
        public bool IsReadOnly { get; }

        private DormedexDatabase(string filePath, ILogger? log, bool readOnly = false)
        {
            // Resolved once, so connection strings, log lines and backup names don't depend on a
            // later change of current directory.
            this.FilePath = System.IO.Path.GetFullPath(filePath);
            this.IsReadOnly = readOnly;
            this._log = log ?? NullLogger.Instance;
            this._connectionString = this.BuildConnectionString(foreignKeys: true);
            this._noForeignKeysConnectionString = this.BuildConnectionString(foreignKeys: false);
        }

        private string BuildConnectionString(bool foreignKeys)
        {
            // DefaultTimeout is in seconds per command. Foreign-key enforcement is applied on each
            // open, so a pooled connection keeps the setting of the string it came from.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = this.FilePath,
                Pooling = true,
                ForeignKeys = foreignKeys,
                DefaultTimeout = 30,
                // Permission is enforced in the connection string (PRAGMA query_only would be
                // reset on each pooled connection). ReadOnly = file must already exist — exactly
                // what OpenReadOnlyAsync requires anyway.
                Mode = this.IsReadOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            };
            return builder.ToString();
        }

        // ---------------------------------------------------------------
        // Open / create
        // ---------------------------------------------------------------

        /// <summary>Open an existing DORMEDEX database.</summary>
        /// <exception cref="DormedexDatabaseException">File missing, not a SQLite database, or unreadable schema.</exception>
        public static async Task<DormedexDatabase> OpenAsync(string filePath, ILogger? log = null, CancellationToken ct = default)
        {
            // Checked first so a missing file surfaces as FileNotFound rather than a raw IO
            // exception.
            if (!System.IO.File.Exists(filePath))
                throw new DormedexDatabaseException(DormedexDatabaseProblem.FileNotFound, "Database file not found: " + filePath);

            // Runs before any SQLite connection exists, so encrypted or foreign files get
            // NotSqliteOrEncrypted instead of a generic SQLite error on the first query.
            ValidateSqliteHeader(filePath);

            var db = new DormedexDatabase(filePath, log);
            try
            {
                await db.ValidateDormedexSchemaAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Clears this handle's pools so the connection used for validation doesn't keep
                // the rejected file open.
                await db.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            db._log.LogInformation("Opened DORMEDEX database {Path}", db.FilePath);
            return db;
        }

        /// <summary>
        /// Open an existing database READ-ONLY. Read-only media is fine; the file is never
        /// written, and any write attempted through this handle throws.
        /// </summary>
        public static async Task<DormedexDatabase> OpenReadOnlyAsync(string filePath, ILogger? log = null, CancellationToken ct = default)
        {
            // Read-only mode can't create the file, but this still gives the stable FileNotFound
            // code instead of a SqliteException.
            if (!System.IO.File.Exists(filePath))
                throw new DormedexDatabaseException(DormedexDatabaseProblem.FileNotFound, "Database file not found: " + filePath);

            ValidateSqliteHeader(filePath);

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
        /// Create a brand-new DORMEDEX database file with the current schema and seed. Fails if a
        /// file already exists at the path. The result is a standard SQLite file, readable and
        /// editable with any SQLite tool.
        /// </summary>
        public static async Task<DormedexDatabase> CreateNewAsync(string filePath, ILogger? log = null, CancellationToken ct = default)
        {
            // ReadWriteCreate would otherwise open an existing file and run the schema and seed
            // scripts against it.
            if (System.IO.File.Exists(filePath))
                throw new DormedexDatabaseException(DormedexDatabaseProblem.FileAlreadyExists, "A file already exists at: " + filePath);

            var db = new DormedexDatabase(filePath, log);
            try
            {
                // The file is created by the first open; schema and seed share one transaction, so
                // a failure in either commits nothing.
                await db.WriteAsync(async conn =>
                {
                    await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
                    await ExecuteBatchAsync(conn, DormedexSchema.SchemaSql, ct).ConfigureAwait(false);
                    await ExecuteBatchAsync(conn, DormedexSchema.SeedSql, ct).ConfigureAwait(false);
                    await tx.CommitAsync(ct).ConfigureAwait(false);
                    return 0;
                }, ct).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                db._log.LogError(ex, "Failed creating new DORMEDEX database {Path}; rolling back file", db.FilePath);
                await db.DisposeAsync().ConfigureAwait(false);
                // Closes pooled connections still holding the file so the Delete below can remove
                // it.
                SqliteConnection.ClearAllPools();
                if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);
                throw;
            }

            db._log.LogInformation("Created new v{Version} DORMEDEX database {Path}", DormedexSchema.CurrentVersion, db.FilePath);
            return db;
        }

        // ---------------------------------------------------------------
        // Query / execute
        // ---------------------------------------------------------------

        /// <summary>Run a read query on its own connection. Reads are not serialized.</summary>
        public async Task<T> ReadAsync<T>(System.Func<SqliteConnection, Task<T>> query, CancellationToken ct = default)
        {
            // The connection is disposed when the delegate's task completes, so it must not be
            // kept or used after the delegate returns.
            await using var conn = await this.OpenConnectionAsync(ct).ConfigureAwait(false);
            return await query(conn).ConfigureAwait(false);
        }

        /// <summary>
        /// Run a write statement batch. Writes are serialized through the single-writer gate.
        /// Throws a <see cref="DormedexDatabaseException"/> with <see cref="DormedexDatabaseProblem.ReadOnly"/> for a read-only database.
        /// </summary>
        public Task<T> WriteAsync<T>(System.Func<SqliteConnection, Task<T>> work, CancellationToken ct = default) =>
            this.WriteCoreAsync(work, foreignKeys: true, ct);

        private async Task<T> WriteCoreAsync<T>(System.Func<SqliteConnection, Task<T>> work, bool foreignKeys, CancellationToken ct)
        {
            // Checked before the gate, so a read-only handle fails at once instead of queuing
            // behind writers.
            if (this.IsReadOnly)
                throw new DormedexDatabaseException(DormedexDatabaseProblem.ReadOnly, "This database was opened read-only; writes are not permitted.");

            // Outside the try on purpose: if the wait is cancelled the gate was never taken, and
            // Release must not run.
            await this._writerLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await using var conn = await this.OpenConnectionAsync(ct, foreignKeys).ConfigureAwait(false);
                return await work(conn).ConfigureAwait(false);
            }
            finally
            {
                this._writerLock.Release();
            }
        }

        /// <summary>
        /// Run work in one explicit transaction. Commits when the delegate returns normally.
        /// </summary>
        public Task<T> WriteInTransactionAsync<T>(System.Func<SqliteConnection, SqliteTransaction, Task<T>> work, bool foreignKeys = true, CancellationToken ct = default) =>
            this.WriteCoreAsync(async conn =>
            {
                // If work throws, the transaction is disposed uncommitted and rolled back.
                await using var tx = conn.BeginTransaction();
                T result = await work(conn, tx).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return result;
            }, foreignKeys, ct);

        // ---------------------------------------------------------------
        // Backup
        // ---------------------------------------------------------------

        /// <summary>
        /// Create a consistent point-in-time copy of the database next to the original and
        /// return its path. Uses the SQLite online-backup API, so the copy is consistent even
        /// while other connections are live.
        /// </summary>
        public async Task<string> BackupAsync(CancellationToken ct = default)
        {
            string stamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string backupPath = this.FilePath + "." + stamp + ".bak";
            int suffix = 2;
            while (System.IO.File.Exists(backupPath))
                backupPath = $"{this.FilePath}.{stamp}-{suffix++}.bak";

            // Pooling off so disposing the target really closes the backup file instead of leaving
            // it held by a pool.
            string destination = new SqliteConnectionStringBuilder { DataSource = backupPath, Pooling = false }.ToString();
            try
            {
                // Goes through ReadAsync, so a backup doesn't take the writer gate or wait for
                // writes to finish.
                await this.ReadAsync(async source =>
                {
                    await using var target = new SqliteConnection(destination);
                    await target.OpenAsync(ct).ConfigureAwait(false);
                    source.BackupDatabase(target);
                    return 0;
                }, ct).ConfigureAwait(false);
            }
            catch
            {
                // Removes a partial copy so a failed backup leaves no .bak behind.
                if (System.IO.File.Exists(backupPath)) System.IO.File.Delete(backupPath);
                throw;
            }

            _log.LogInformation("Backed up database to {BackupPath}", backupPath);
            return backupPath;
        }

        // ---------------------------------------------------------------
        // Connection / validation helpers
        // ---------------------------------------------------------------

        private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct, bool foreignKeys = true)
        {
            var conn = new SqliteConnection(foreignKeys ? this._connectionString : this._noForeignKeysConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using (var pragma = conn.CreateCommand())
            {
                // busy_timeout is in milliseconds (30000 = 30 s). It makes this connection wait
                // for locks held by other connections instead of failing at once as busy.
                pragma.CommandText = "PRAGMA busy_timeout=30000;";
                await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            return conn;
        }

        /// <summary>Verify the file starts with the plain SQLite header before opening it.</summary>
        private static void ValidateSqliteHeader(string filePath)
        {
            // A file shorter than 16 bytes, or whose first 16 bytes differ from the SQLite 3
            // header text, is rejected.
            Span<byte> header = stackalloc byte[16];
            // The wide share flags let the check open a file that a pool or another process
            // already holds for writing.
            using var fs = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, 
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
            if (fs.Read(header) < 16 || !header.SequenceEqual("SQLite format 3\0"u8))
            {
                throw new DormedexDatabaseException(DormedexDatabaseProblem.NotSqliteOrEncrypted,
                    "This file is not a plain SQLite database. If it is a database from the "
                    + "original (Xojo) DORMEDEX, it is encrypted — open it once in DORMEDEX 2026r03.2 "
                    + "or later to convert it to the new unencrypted format, then try again.");
            }
        }

        /// <summary>
        /// Verify the file holds the DORMEDEX tables of a schema this build can open; older and
        /// interim schemas are rejected with a message explaining how to migrate them.
        /// </summary>
        private async Task ValidateDormedexSchemaAsync(CancellationToken ct)
        {
            await this.ReadAsync(async conn =>
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('Settings','Relatives','ProfileToRelative','Person','PersonRelationships')";
                var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    while (await reader.ReadAsync(ct).ConfigureAwait(false)) names.Add(reader.GetString(0));

                bool hasSettings = names.Contains("Settings");

                // Tests run from most complete to least. Only the full set of four tables is
                // accepted.
                if (hasSettings && names.Contains("Relatives") && names.Contains("ProfileToRelative") && names.Contains("PersonRelationships"))
                    return 0;

                // Must precede the Relatives-only test: a file with Settings and Person but not
                // the full set counts as interim even if it also has Relatives.
                if (hasSettings && names.Contains("Person"))
                    throw new DormedexDatabaseException(DormedexDatabaseProblem.UnsupportedVersion,
                        "This DORMEDEX database uses an interim schema. Open it once in DORMEDEX "
                        + "2026r03.2 or later to migrate it, then try again.");
                if (hasSettings && names.Contains("Relatives"))
                    throw new DormedexDatabaseException(DormedexDatabaseProblem.UnsupportedVersion,
                        "This DORMEDEX database is on an older schema. Open it once in DORMEDEX "
                        + "2026r03.2 or later to migrate it to version 3, then try again.");
                // Reached when Settings is missing, whatever other tables exist.
                throw new DormedexDatabaseException(DormedexDatabaseProblem.NotADormedexDatabase,
                    "This SQLite file does not contain DORMEDEX tables.");
            }, ct).ConfigureAwait(false);
        }

        private static async Task ExecuteBatchAsync(SqliteConnection conn, string sql, CancellationToken ct)
        {
            await using var cmd = conn.CreateCommand();
            // The whole script goes into one command; Microsoft.Data.Sqlite runs each statement of
            // the text in turn.
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            this._writerLock.Dispose();
            // ClearPool uses the connection only for its connection string; both pools are cleared
            // so no pooled connection keeps the file open.
            SqliteConnection.ClearPool(new SqliteConnection(this._connectionString));
            SqliteConnection.ClearPool(new SqliteConnection(this._noForeignKeysConnectionString));
            return System.Threading.Tasks.ValueTask.CompletedTask;
        }
    }
}
