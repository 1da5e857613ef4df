using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>The GEDCOM pedigree (<c>DormedexPedigree</c>) and — when stored — the compiled <b>Ahnentafel</b> sheet.</summary>
public interface IAhnentafelRepository
{
    /// <summary>The stored Ahnentafel for an owner, ordered by generation — empty if none was stored.</summary>
    Task<IReadOnlyList<AhnentafelEntry>> GetForOwnerAsync(long ownerRelativeId, CancellationToken ct = default);

    /// <summary>Owners (tree owners with a pedigree), newest first, up to <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<(long OwnerId, string OwnerName, long EntryCount)>> GetOwnersAsync(int limit,
        CancellationToken ct = default);
}
