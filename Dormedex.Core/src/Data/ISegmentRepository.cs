using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>
/// Read-only access to DNA segment rows.
/// </summary>
public interface ISegmentRepository
{
    /// <summary>Segments for one relative.</summary>
    Task<IReadOnlyList<DormedexSegment>> GetForRelativeAsync(long relativeId, CancellationToken ct = default);

    /// <summary>
    /// Returns at most <paramref name="limit"/> segment rows.
    /// </summary>
    Task<IReadOnlyList<DormedexSegment>> GetAllAsync(int limit, CancellationToken ct = default);

    /// <summary>Total segment row count.</summary>
    Task<long> CountAsync(CancellationToken ct = default);
}
