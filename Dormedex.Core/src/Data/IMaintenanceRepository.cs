using System;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>Database maintenance and the consistency checks (migrated from DMA_INDEX v4.0.6).</summary>
public interface IMaintenanceRepository
{
    /// <summary>The database path/size, table row counts and schema fingerprint.</summary>
    Task<DatabaseInfo> GetInfoAsync(CancellationToken ct = default);

    /// <summary>Removes the Places, Repositories and Sources without any reference — returns the number removed.</summary>
    Task<long> RemoveOrphansAsync(CancellationToken ct = default);

    /// <summary>Reclaims the unused pages (<c>VACUUM</c>) — returns the bytes reclaimed.</summary>
    Task<long> VacuumAsync(CancellationToken ct = default);

    /// <summary>
    /// Rebuilds the spouse groups of STUDY MODE 3 for a tester (group formation + the coverage analysis,
    /// including 1st–3rd cousins) — DMA's UpdateFamilyGroupsAsync. Returns the number of spouse groups found.
    /// </summary>
    Task<int> RecomputeFamilyGroupsAsync(long profileId, IProgress<string>? progress = null,
        CancellationToken ct = default);
}
