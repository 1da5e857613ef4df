namespace Dormedex.Import.Client;

/// <summary>Normalized person fields passed from a client driver to the writer.</summary>
public readonly record struct PersonInfo(
    string? Name = null, string? Sex = null, string? Email = null,
    string? MaternalHaplogroup = null, string? PaternalHaplogroup = null,
    string? SurnameList = null);
