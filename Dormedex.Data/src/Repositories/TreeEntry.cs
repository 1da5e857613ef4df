namespace Dormedex.Data.Repositories;

/// <summary>
/// One Number → identity mapping from a tree file. Sex may be null.
/// </summary>
public sealed record TreeEntry(long Number, string Name, string? Sex, int? BirthYear, string? BirthPlace, int? DeathYear, string? DeathPlace);
