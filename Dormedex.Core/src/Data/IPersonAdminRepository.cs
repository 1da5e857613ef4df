using System.Threading;
using System.Threading.Tasks;

namespace Dormedex.Core.Data;

/// <summary>
/// Out-of-tree person maintenance — the "casual researcher" actions: create a standalone DormedexRelative,
/// delete one, and merge one into another. All in ONE transaction, row-scoped; never deletes a row other
/// data depends on (the canonical-person convention holds after every operation).
/// </summary>
public interface IPersonAdminRepository
{
    /// <summary>Creates a new standalone person and returns its id (the caller may then open its editor).</summary>
    Task<long> CreatePersonAsync(long profileId, string name, CancellationToken ct = default);

    /// <summary>
    /// Deletes an out-of-tree person and its tree-position rows — refuses (returns False) when the hub stores
    /// it as an owner or it still has matching GenomeMatches rows.
    /// </summary>
    Task<bool> DeletePersonAsync(long relativeId, CancellationToken ct = default);

    /// <summary>
    /// Merges <paramref name="mergedId"/> into <paramref name="survivorId"/> — references are moved (notes,
    /// links, tree-position rows, family tables), match references follow the name-merged survivor's canonical
    /// match (its match data is kept), then the survivor's empty columns are filled from the merged row and the
    /// merged person is removed. Returns the survivor id; throws when the merge would lose data.
    /// </summary>
    Task<long> MergePersonsAsync(long survivorId, long mergedId, CancellationToken ct = default);
}
