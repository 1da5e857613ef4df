using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>The "additional information" panels of the Match window: notes, links, segments and ICW relationships.</summary>
public interface IPersonDetailRepository
{
    /// <summary>Notes of one relative.</summary>
    Task<IReadOnlyList<DormedexNote>> GetNotesAsync(long relativeId,
        CancellationToken ct = default);

    /// <summary>Links of one relative.</summary>
    Task<IReadOnlyList<DormedexLink>> GetLinksAsync(long relativeId,
        CancellationToken ct = default);

    /// <summary>Segments of one relative.</summary>
    Task<IReadOnlyList<DormedexSegment>> GetSegmentsAsync(long relativeId,
        CancellationToken ct = default);

    /// <summary>ICW edges of one relative, up to <paramref name="limit"/>, strongest first.</summary>
    Task<IReadOnlyList<DormedexIcwRow>> GetIcwAsync(long relativeId,
        int limit,
        CancellationToken ct = default);

    /// <summary>The match's relationship to its top group's spouse couple (the MRCA, DMA GetRelativesMRCAAsync).</summary>
    Task<RelativeMrca> GetMrcaAsync(long profileId, long relativeId, CancellationToken ct = default);
}
