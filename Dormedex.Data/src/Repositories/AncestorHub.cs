using Dapper;
namespace Dormedex.Data.Repositories;
/// <summary>An ancestry hub: a couple (or single anchor) and the set of people they are an ancestor of.</summary>
/// <param name="WikiTreeId">The hub identifier.</param>
/// <param name="Name">The hub person's display name.</param>
public sealed record AncestorHub(string WikiTreeId, string Name)
{
    public long Id { get; init; }
    public int? BirthYear { get; init; }
    public int? DeathYear { get; init; }
    public string Sex { get; init; }
    public int MemberCount { get; init; }
    public int MinGeneration { get; init; }
    public string Date { get; init; }
    /// <summary>
    /// Defaults to an empty list so a hub read without its members can still be enumerated; an init
    /// that passes null overrides this.
    /// </summary>
    public IReadOnlyList<HubMember> Members { get; init; } = Array.Empty<HubMember>();
}
/// <summary>A shared ancestor of two people.</summary>
/// <param name="WikiTreeId">The shared ancestor's person id.</param>
/// <param name="Name">The ancestor's display name.</param>
/// <param name="GenerationA">Generations from the first person to the ancestor.</param>
/// <param name="GenerationB">Generations from the second person to the ancestor.</param>
/// <param name="IsMrca">True for the most recent common ancestor(s).</param>
public sealed record SharedAncestor(string WikiTreeId, string Name, int GenerationA, int GenerationB, bool IsMrca)
{
    public int? BirthYear { get; init; }
    public int? DeathYear { get; init; }
    /// <summary>
    /// Both person GUIDs default to empty strings rather than null, so a shared ancestor built from
    /// only the positional fields still carries non-null ids.
    /// </summary>
    public string PersonGuidA { get; init; } = "";
    public string PersonGuidB { get; init; } = "";
    public string Date { get; init; }
}

/// <summary>A possible identity match between a local person and a tree person.</summary>
/// <param name="WikiTreeId">The candidate tree person's identifier.</param>
/// <param name="Confidence">Match confidence (higher is stronger).</param>
/// <param name="Reason">Why this candidate matched.</param>
/// <param name="Status">The candidate's review state.</param>
public sealed record IdentityCandidate(string WikiTreeId, int Confidence, string Reason, string Status)
{
    public long Id { get; init; }
    /// <summary>
    /// Empty string, not null, when no local person is set.
    /// </summary>
    public string PersonGuid { get; init; } = "";
    public string NumericId { get; init; }
    public string Date { get; init; }
}
