using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Dna;

namespace Dormedex.Core.Data;

/// <summary>The false-positive regions (<c>DormedexFalsePositive</c>) per tester.</summary>
public interface IFalsePositiveRepository
{
    Task<IReadOnlyList<FalsePositiveRow>> GetRowsAsync(long profileId, CancellationToken ct = default);

    /// <summary>All regions converted to base pairs (for the segment filtering).</summary>
    Task<IReadOnlyList<FalsePositiveRegion>> GetRegionsBpAsync(long profileId, CancellationToken ct = default);

    /// <summary>
    /// Positions are given in megabase pairs here; GetRegionsBpAsync returns them in base pairs.
    /// </summary>
    Task AddAsync(long profileId, int chr, double startMbp, double endMbp, CancellationToken ct = default);

    Task DeleteAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Removes every region of the tester, so SeedDefaultsAsync can then load the measured regions
    /// again from an empty start.
    /// </summary>
    Task DeleteAllForProfileAsync(long profileId, CancellationToken ct = default);

    /// <summary>Loads the measured regions as the starting state; returns the number of rows inserted.</summary>
    Task<int> SeedDefaultsAsync(long profileId, CancellationToken ct = default);
}
