namespace Dormedex.Core.Ancestry;

/// <summary>
/// Canonical anonymised ahnentafel profile. Seq is the ahnentafel number and
/// therefore encodes the generation: gen(Seq) = floor(log2(Seq)).
/// </summary>
public readonly record struct AncestorEntry(
    long Seq,
    string? StdSurname,
    string? Name,
    int? BirthYear,
    string? BirthPlace,
    int? DeathYear,
    string? DeathPlace);
