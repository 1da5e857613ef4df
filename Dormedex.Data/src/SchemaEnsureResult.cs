namespace Dormedex.Data
{
    /// <summary>
    /// HasUniqueGuidIndex reports index state only; Changed counts only added columns and
    /// backfilled GUIDs.
    /// </summary>
    public sealed record SchemaEnsureResult(
        IReadOnlyList<string> Added,
        int GuidsBackfilled,
        string? BackupPath,
        bool HasUniqueGuidIndex)
    {
        /// <summary>True when columns were added or GUIDs were backfilled.</summary>
        public bool Changed => this.Added.Count > 0 || this.GuidsBackfilled > 0;
    }
}
