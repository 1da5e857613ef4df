/*
 * Describes one person to seed: only the name is required, the other details are optional
 * init-only values, and IsTreeAncestor defaults to false.
 */
namespace Dormedex.Data.Repositories;

public sealed record PersonSeed(string Name)
{
    public string? Sex { get; init; }
    public string? GivenName { get; init; }
    public string? Surname { get; init; }
    public int? BirthYear { get; init; }
    public string? BirthDate { get; init; }
    public string? BirthPlace { get; init; }
    public int? DeathYear { get; init; }
    public string? DeathDate { get; init; }
    public string? DeathPlace { get; init; }
    public int? DataSource { get; init; }
    public bool IsTreeAncestor { get; init; }
}
