namespace Dormedex.Data;

/// <summary>
/// Raised when a database file cannot be opened, created or written;
/// <see cref="Problem"/> says why.
/// </summary>
public sealed class DormedexDatabaseException : Exception
{
    /// <summary>
    /// Problem is the value callers branch on; message is only the text shown to the user.
    /// </summary>
    public DormedexDatabaseException(DormedexDatabaseProblem problem, string message)
        : base(message)
    {
        Problem = problem;
    }

    public DormedexDatabaseProblem Problem { get; }
}
