using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>The convergence point of the GEDCOM and documentation edits.</summary>
public interface IPersonRepository
{
    /// <summary>
    /// Returns null when no person has this id.
    /// </summary>
    Task<DormedexPerson?> GetByIdAsync(long id, CancellationToken ct = default);

    /// <summary>Paginated search over the tester list (for the "Searching All Family Trees" window).</summary>
    Task<IReadOnlyList<DormedexPersonSummary>> SearchTestersAsync(string? nameFilter, int offset, int limit,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same name filter as SearchTestersAsync, so the two together give paging totals.
    /// </summary>
    Task<long> CountTestersAsync(string? nameFilter, CancellationToken ct = default);
}
