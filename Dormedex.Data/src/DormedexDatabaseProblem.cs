namespace Dormedex.Data;

/// <summary>Represents the typed failures seen while opening or interrogating a DORMEDEX file.</summary>
public enum DormedexDatabaseProblem
{
    /// <summary>The file does not exist.</summary>
    FileNotFound,
    /// <summary>The file is not readable as SQLite, or is encrypted/corrupt at page level.</summary>
    NotSqliteOrEncrypted,
    /// <summary>The file is SQLite, but it does not have the DORMEDEX schema fingerprint.</summary>
    NotADormedexDatabase,
    /// <summary>The DORMEDEX schema version is outside the versions this library declares support for.</summary>
    UnsupportedVersion,
    /// <summary>The caller tried to create a new DORMEDEX file at a path that already exists.</summary>
    FileAlreadyExists,
    /// <summary>The connection was requested explicitly read-only, so schema-creating writes are rejected.</summary>
    ReadOnly
}
