/*
 * Builds a PersonRow record from one dynamically typed database row.
 */
using Dapper;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    /// <summary>
    /// A null Id throws on the cast, and a null Guid becomes an empty string. When BirthDate or
    /// DeathDate is not a string, the matching year column is used as text instead: for example, a
    /// BirthYear of 1850 gives "1850". Each flag column counts as true for any nonzero value.
    /// </summary>
    private static PersonRow Map(dynamic r) => new(
        (long)r.Id,
        (string)r.Guid ?? "",
        (string)r.Name)
    {
        GivenName = r.GivenName as string,
        Surname = r.Surname as string,
        Sex = r.Sex as string,
        WikiTreeId = r.WikiTreeId as string,
        BirthDate = r.BirthDate as string ??
            SqlConvert.NullableLong(r.BirthYear)?.ToString(),
        BirthPlace = r.BirthPlace as string,
        DeathDate = r.DeathDate as string ??
            SqlConvert.NullableLong(r.DeathYear)?.ToString(),
        DeathPlace = r.DeathPlace as string,
        Email = r.Email as string,
        Notes = r.Notes as string,
        IsTreeOnly = SqlConvert.Long(r.IsTreeOnly) != 0,
        OwnsProfile = SqlConvert.Long(r.OwnsProfile) != 0,
        KeyCount = SqlConvert.Int(r.KeyCount),
        KeySources = r.KeySources as string,
        TreeName = r.TreeName as string,
        IsWikiTreeAncestor = SqlConvert.Long(r.IsWikiTreeAncestor) != 0,
        ManagedBy = r.ManagedBy as string,
        MatchedKitCount = SqlConvert.Int(r.MatchedKitCount),
        BestKit = r.BestKit as string,
        BestCm = SqlConvert.NullableDouble(r.BestCm)
    };
}
