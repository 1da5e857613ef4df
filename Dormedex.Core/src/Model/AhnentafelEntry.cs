namespace Dormedex.Core.Model;

/// <summary>
/// One ancestor from a GEDCOM ahnentafel (generation number) list.
/// </summary>
public sealed record AhnentafelEntry(
    long Seq,
    string? Surname,
    string? Name,
    string? Sex,
    long? BirthYear,
    string? BirthPlace,
    long? DeathYear,
    string? DeathPlace,
    string? GroupName);
