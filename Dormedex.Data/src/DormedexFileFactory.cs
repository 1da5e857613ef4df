namespace Dormedex.Data
{
    /// <summary>
    /// The "Create New Client Database" action. Keeps the one distinctive step —
    /// the new DORMEDEX file is born "created by AlnoTroClient" — out of the data layer's
    /// general-purpose create path.
    /// </summary>
    public static class DormedexFileFactory
    {
        /// <summary>Value written as the file's creator marker.</summary>
        public const string CreatedByClient = "AlnoTroClient";

        /// <summary>
        /// Create a new DORMEDEX database marked as a AlnoTroClient-created file.
        /// The resulting file is a standard SQLite database.
        /// </summary>
        public static async Task<DormedexDatabase> CreateForClientAsync(
            string filePath,
            string? clientVersion = null,
            Microsoft.Extensions.Logging.ILogger? log = null,
            CancellationToken ct = default)
        {
            // CreateNewAsync already removes the file if it fails itself; the catch below covers
            // only the steps after it.
            var db = await DormedexDatabase.CreateNewAsync(filePath, log, ct).ConfigureAwait(false);
            try
            {
                // Bring the fresh file's schema current, then stamp the creator marker.
                await DormedexSchemaEnsure.EnsureAsync(db, false, ct).ConfigureAwait(false);
                await DormedexSchemaEnsure.SetInfoAsync(db, DormedexSchemaEnsure.InfoCreatedBy, CreatedByClient, ct).ConfigureAwait(false);
                // A null, empty or whitespace version is not written, so CreatedByVersion stays
                // absent rather than blank.
                if (!string.IsNullOrWhiteSpace(clientVersion))
                    await DormedexSchemaEnsure.SetInfoAsync(db, DormedexSchemaEnsure.InfoCreatedByVersion, clientVersion, ct).ConfigureAwait(false);
                return db;
            }
            catch
            {
                // Same rollback as CreateNewAsync: dispose, clear every pool so nothing holds the
                // file, then delete it. A half-stamped file is not left behind.
                await db.DisposeAsync().ConfigureAwait(false);
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
                throw;
            }
        }

        /// <summary>True when the open database carries the client creator marker.</summary>
        public static async Task<bool> WasCreatedByClientAsync(DormedexDatabase db, CancellationToken ct = default)
        {
            string? created = await DormedexSchemaEnsure.GetInfoAsync(db, DormedexSchemaEnsure.InfoCreatedBy, ct).ConfigureAwait(false);
            // Ordinal and case-sensitive. A missing marker (null) yields false.
            return string.Equals(created, CreatedByClient, System.StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Loads embedded schema and seed SQL resources.
    /// </summary>
    public static class DormedexSchema
    {
        /// <summary>
        /// The schema version this build of DORMEDEX produces. Version 3 is a plain SQLite
        /// database — standard SQLite, readable and editable with any SQLite tool.
        /// </summary>
        public const int CurrentVersion = 3;

        /// <summary>
        /// Reloaded from the assembly on every access; nothing is cached.
        /// </summary>
        public static string SchemaSql
        {
            get { return DormedexSchema.Load("Dormedex.Data.dormedex_schema.sql"); }
        }

        public static string SeedSql
        {
            get { return DormedexSchema.Load("Dormedex.Data.dormedex_seed.sql"); }
        }

        internal static string Load(string logicalName)
        {
            // A missing resource throws InvalidOperationException instead of yielding a null
            // script.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName)
                ?? throw new System.InvalidOperationException($"Embedded resource '{logicalName}' not found.");
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
