/*
 * Builds an IdentityCandidate from one dynamic row returned by a Dapper query.
 */
using Dapper;
using Dormedex.Core.Domain;
using Dormedex.Data.Versioning;
namespace Dormedex.Data.Repositories;
public sealed partial class AncestralHubRepository
{
/// <summary>
/// Null ExternalId or PersonGuid become empty strings, a null Status falls back to Suggested, and a
/// null ExternalNumericId leaves NumericId null.
/// </summary>
private static IdentityCandidate MapIdentityCandidate(dynamic r) => new IdentityCandidate((string)r.ExternalId ?? "", SqlConvert.Int(r.Confidence), r.MatchReason as string, (string?)r.Status ?? Suggested) { Id = (long)r.Id, PersonGuid = (string?)r.PersonGuid ?? "", NumericId = SqlConvert.NullableLong(r.ExternalNumericId)?.ToString(), Date = r.ComputeDate as string };
}
