namespace Dormedex.Data.Repositories;

/// <summary>A person from the unified query — matching DNA, tree, or both.</summary>
public sealed record PersonRow(long Id, string Guid, string Name)
{
    /// <summary>
    /// Only Id, Guid and Name are positional; every other column is optional and set by name.
    /// </summary>
    public string? GivenName { get; init; }
    public string? Surname { get; init; }
    public string? Sex { get; init; }
    public string? WikiTreeId { get; init; }
    public string? BirthDate { get; init; }
    public string? BirthPlace { get; init; }
    public string? DeathDate { get; init; }
    public string? DeathPlace { get; init; }
    public string? Email { get; init; }
    public string? Notes { get; init; }
    public bool IsTreeOnly { get; init; }
    public bool OwnsProfile { get; init; }
    public int KeyCount { get; init; }
    public string? KeySources { get; init; }
    public string? TreeName { get; init; }
    public bool IsWikiTreeAncestor { get; init; }
    public string? ManagedBy { get; init; }

    // Best match + matched-kit count for the person behind this identity.
    public int MatchedKitCount { get; init; }
    public string? BestKit { get; init; }
    /// <summary>
    /// Nullable, so a person with no best match differs from a 0 cM match.
    /// </summary>
    public double? BestCm { get; init; }
}

/// <summary>One fact about a relative's best DNA match — a kit and its shared centiMorgans.</summary>
public sealed record KitMatchFact(string KitName, double SharedCm)
{
    /// <summary>
    /// Record equality includes these properties, so the same kit and cM with a different Note
    /// compare unequal.
    /// </summary>
    public int Segments { get; init; }
    public double LargestSegment { get; init; }
    public string? Relationship { get; init; }
    public string? Side { get; init; }
    public string? Group { get; init; }
    public string? Note { get; init; }
}
