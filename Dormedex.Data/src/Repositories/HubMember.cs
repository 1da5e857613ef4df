using Dapper;
namespace Dormedex.Data.Repositories;
/// <summary>One member of an ancestry hub.</summary>
/// <param name="WikiTreeId">The member's identifier.</param>
/// <param name="Name">The member's display name.</param>
/// <param name="BirthYear">The member's birth year (when known).</param>
/// <param name="DeathYear">The member's death year (when known).</param>
/// <param name="Generation">Generations from the nearest hub member.</param>
/// <param name="Side">Which hub person this ancestor belongs to.</param>
public sealed record HubMember(string WikiTreeId, string Name, int? BirthYear, int? DeathYear, int Generation, string Side);
