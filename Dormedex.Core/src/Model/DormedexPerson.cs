/*
 * Declares three immutable positional records that hold person and profile data, each with
 * value-based equality.
 */
namespace Dormedex.Core.Model;

/// <summary>
/// Only Id, Name, Sex and IsTreeAncestor are non-nullable; every other field may be null.
/// </summary>
public sealed record DormedexPerson(
	long Id,
	string Name,
	string Sex,
	string? MaternalHaplogroup,
	string? PaternalHaplogroup,
	string? Ethnicity,
	string? SurnameList,
	string? FamilyLocations,
	string? ContactName,
	string? ContactEmail,
	long? Status,
	string? StatusDate,
	long? DataSource,
	string? PersonGuid,
	string? WikiTreeId,
	string? FamilySearchId,
	bool IsTreeAncestor,
	long? BirthYear,
	string? BirthPlace,
	long? DeathYear,
	string? DeathPlace);

/// <summary>
/// Unlike the full person record, Sex is nullable here.
/// </summary>
public sealed record DormedexPersonSummary(
	long Id,
	string Name,
	string? Sex,
	long? Status,
	long? DataSource,
	string? ContactEmail);

/// <summary>
/// Initials, Comments, ProfileOrder and RelativeId may be null.
/// </summary>
public sealed record DormedexProfile(
	long Id,
	string Name,
	string? Initials,
	string? Comments,
	long? ProfileOrder,
	long? RelativeId,
	bool ImportExistingOnly);
