namespace Dormedex.Core.Model;

/// <summary>
/// A match's relationship/confirmation status.
/// </summary>
public sealed record DormedexStatusCode(
    int StatusCode,
    string Name,
    bool IsHidden,
    bool NoDelete = false)
{
    /// <summary>
    /// Statuses are deletable unless NoDelete is set, which defaults to false.
    /// </summary>
    public bool CanDelete => !NoDelete;
}
