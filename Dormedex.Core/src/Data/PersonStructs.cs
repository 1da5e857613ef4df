/*
 * Declares records with value equality for person and match edits and for kit, profile and
 * import-history rows. The two edit types are structs whose parameters all default to null, so an
 * edit built without arguments changes nothing. The three row records are sealed classes, and
 * every positional parameter must be supplied.
 */
#nullable enable

namespace Dormedex.Core.Data;

/// <summary>
/// Delta for a person row. Null value = column unchanged.
/// </summary>
public readonly partial record struct PersonEdit(
    long? Status = null,
    string? MaternalHaplogroup = null,
    string? PaternalHaplogroup = null,
    string? Ethnicity = null,
    string? SurnameList = null,
    string? FamilyLocations = null,
    string? ContactName = null,
    string? ContactEmail = null,
    string? UserDefined = null);

/// <summary>
/// Per-relationship delta edits. Null value = field unchanged.
/// </summary>
public readonly record struct MatchInfoEdit(
    string? Side = null,
    string? Relationship = null,
    string? FamilyGroup = null,
    string? MrcaNote = null);

public sealed record KitKey(
    long Id,
    int Source,
    string? Key,
    string? MatchName,
    bool IsPrimary);

public sealed record ProfileEdit(
    string? Name,
    string? Initials,
    string? Comments,
    bool ImportExistingOnly);

/// <summary>
/// ImportDate is kept as a nullable string, so this record checks no date format.
/// </summary>
public sealed record ImportHistoryRow(
    long Id,
    string? TemplateName,
    string? ImportDate,
    int Added,
    int ElapsedMinutes);
