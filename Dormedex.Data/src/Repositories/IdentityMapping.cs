/*
 * Immutable record pairing a person's GUID and name with optional dates, a WikiTreeId, candidate
 * tallies and the top candidate's fields.
 */
namespace Dormedex.Data.Repositories;

public sealed record IdentityMapping(string PersonGuid, string PersonName)
{
    public string? BirthDate { get; init; }
    public string? DeathDate { get; init; }
    public string? WikiTreeId { get; init; }
    /// <summary>
    /// These counts and TopConfidence are 0 when not set in an initializer.
    /// </summary>
    public int CandidateCount { get; init; }
    public int SuggestedCount { get; init; }
    public int RejectedCount { get; init; }
    public string? TopId { get; init; }
    public int TopConfidence { get; init; }
    public string? TopReason { get; init; }
    public string? TopStatus { get; init; }
}
