using Dormedex.Data.Models;

namespace Dormedex.Data.Repositories;

public sealed partial class AncestralHubRepository
{
    /// <summary>
    /// Maps one dynamic identity-mapping row to an <see cref="IdentityMapping"/>.
    /// Birth and death dates fall back to the year columns when no full
    /// date string is stored.
    /// </summary>
    private static IdentityMapping MapIdentityMappingRow(dynamic r)
    {
        // A stored date string wins; otherwise a year such as 1850 becomes "1850", and with
        // neither the date stays null. The "as string" reads yield null for non-text values,
        // whereas the two constructor casts throw.
        return new IdentityMapping((string)r.PersonGuid, (string)r.Name)
        {
            BirthDate      = r.BirthDate as string ?? SqlConvert.NullableLong(r.BirthYear)?.ToString(),
            DeathDate      = r.DeathDate as string ?? SqlConvert.NullableLong(r.DeathYear)?.ToString(),
            WikiTreeId     = r.WikiTreeId as string,
            CandidateCount = SqlConvert.Int(r.Candidates),
            SuggestedCount = SqlConvert.Int(r.SuggestedCount),
            RejectedCount  = SqlConvert.Int(r.RejectedCount),
            TopId          = r.TopId as string,
            TopConfidence  = SqlConvert.Int(r.TopConfidence),
            TopReason      = r.TopReason as string,
            TopStatus      = r.TopStatus as string,
        };
    }
}
