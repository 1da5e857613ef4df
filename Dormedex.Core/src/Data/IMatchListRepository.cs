using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>The match list per tester (the "Searching All Matches" window).</summary>
public interface IMatchListRepository
{
    /// <summary>One page of the match list, sorted as requested, optionally filtered by a name search.</summary>
    Task<IReadOnlyList<MatchListRow>> GetPageAsync(long profileId, string? nameFilter, MatchSortColumn sort,
        bool descending, int offset, int limit, CancellationToken ct = default);

    /// <summary>The number of rows for the name filter.</summary>
    Task<long> CountAsync(long profileId, string? nameFilter, CancellationToken ct = default);

    /// <summary>The row of a modified match (after a re-sort or edit).</summary>
    Task<MatchListRow?> GetRowAsync(long profileId, long relativeId, CancellationToken ct = default);
}
