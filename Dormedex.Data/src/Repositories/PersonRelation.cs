/*
 * Immutable records: one links two people by GUID with a relation type and optional evidence,
 * another describes a merge.
 */
namespace Dormedex.Data.Repositories;

/// <summary>
/// Person-to-person relationships and merge history.
/// </summary>
public sealed record PersonRelation(
    string Id, string PersonGuid, string RelatedGuid, string Type)
{
    public int Confidence { get; init; }
    public string? ConfidenceLabel { get; init; }
    public string? Sources { get; init; }
    public bool DnaConfirmed { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// CanUndo defaults to true unless the creator passes false.
/// </summary>
public sealed record MergeRecord(
    long Id, string MergedName, string Date, string Method,
    bool CanUndo = true);
