namespace Dormedex.Data.Repositories;

/// <summary>
/// Person fields from a GEDmatch kit file plus Dormedex-only caches (WikiTree metadata).
/// </summary>
public sealed record PersonFields(string Name)
{
    /// <summary>
    /// Only Name is required; properties left out of an initializer stay null, and IsTreeOnly stays
    /// false.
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
}
