using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormedex.Core.Analysis.Cma;
using static Dormedex.Core.Analysis.Triangulation;
using Dormedex.Core.Analysis.Wic;
using Dormedex.Core.Dna;

namespace Dormedex.Core.Data;

/// <summary>
/// The DMA computations' data sources, over the GEDCOM-integrated database: WIC (source selection, match and
/// ICW lookup), CMA / Segment Triangulation / MRCA (the DMA_DATA segment + ICW tables, read limited to matches
/// known on the GEDCOM file), Surname (GEDCOM surname tables), and surroundings / group comparison.
/// </summary>
public interface IAnalysisRepository
{
    // — WIC (GUI_WIC.cs) ——————————————————————————————————————————————————————

    /// <summary>Source-database selection: distinct <paramref name="profileId"/> ATDNA_SBJ_ID's ordered by row count (WIC GUI1).</summary>
    Task<IReadOnlyList<(int Code, long Count)>> GetWicSourcesAsync(long profileId,
        CancellationToken ct = default);

    /// <summary>The candidate matches of <paramref name="profileId"/> in the distance window, with evidence — GUI3's eligible list.</summary>
    Task<Dictionary<string, CL_Match>> GetWicMatchesAsync(long profileId, double minCm, double maxCm, int topN,
        int? source = null, CancellationToken ct = default);

    /// <summary>The in-common-with (ICW) links among these matches (both ends in the set) within the source — GUI3's restricted list.</summary>
    Task<List<CL_ICW>> GetWicIcwAsync(IReadOnlyCollection<long> memberIds, int? source = null,
        CancellationToken ct = default);

    /// <summary>Matches' known GEDCOM ancestors within four generations — GUI3's CL_ancestors list.</summary>
    Task<List<CL_Ancestor>> GetWicAncestorsAsync(IReadOnlyCollection<long> memberIds,
        CancellationToken ct = default);

    // — Strong-side groups (GR tables) ——————————————————————————————————————

    /// <summary>The strong-side GR-table memberships of <paramref name="profileId"/>: relative id → grouped side's name (best confidence).</summary>
    Task<IReadOnlyDictionary<string, string>> GetOwnerGroupSidesAsync(long profileId,
        CancellationToken ct = default);

    // — CMA / Triangulation / MRCA (DMA_DATA segment + ICW tables) ———————————

    /// <summary>Segments of the named <paramref name="profileId"/>'s ICW members (or all members when empty), size-filtered.</summary>
    Task<IReadOnlyList<CmaSegment>> GetCmaSegmentsAsync(long profileId, IReadOnlyCollection<long> memberIds,
        int minSnps, int? chromosome = null, CancellationToken ct = default);

    /// <summary>Surname distribution: standardised surname → number of GEDCOM people, most common first.</summary>
    Task<IReadOnlyList<SurnameCountRow>> GetSurnameDistributionAsync(long profileId,
        CancellationToken ct = default);

    /// <summary>The male ancestors of one standardised surname (GEDCOM repository surname tables).</summary>
    Task<IReadOnlyList<SurnameAncestorRow>> GetAncestorsBySurnameAsync(long profileId, string stdSurname,
        CancellationToken ct = default);

    /// <summary>The MRCA groups — every GR table's ancestors joined with the matches' strength (best confidence)
    /// and the most common surname among the group's PARTICIPATING matches.</summary>
    Task<IReadOnlyList<MrcaGroupRow>> GetMrcaGroupsAsync(long profileId, CancellationToken ct = default);

    /// <summary>The matches of one MRCA group (all GR tables with this ATEST_ANTESTORS, either side).</summary>
    Task<IReadOnlyList<MrcaMemberRow>> GetMrcaGroupMembersAsync(long profileId, string groupName,
        CancellationToken ct = default);

    /// <summary>Segment-Triangulation data: match_segments (ONE master's distinct segment sets) within the size window.</summary>
    Task<IReadOnlyList<SegmentAnalysisRow>> GetSegmentAnalysisAsync(long profileId, int? chr,
        IReadOnlyList<FalsePositiveRegion> exclude, int limit, CancellationToken ct = default);

    /// <summary>Group analysis: group name → ancestors across sides (equivalence flag, match count, the side's confidence).</summary>
    Task<IReadOnlyList<GroupCompareRow>> GetGroupAncestorsAsync(long profileId, string groupName,
        CancellationToken ct = default);

    /// <summary>Group analysis: timeline events (dated/derived) of the group's ancestors, oldest birth first.</summary>
    Task<IReadOnlyList<GroupEventRow>> GetGroupTimelineAsync(long profileId, string groupName,
        CancellationToken ct = default);

    /// <summary>Group analysis: the segments of the group's matches.</summary>
    Task<IReadOnlyList<SegmentAnalysisRow>> GetGroupSegmentsAsync(long profileId, string groupName,
        CancellationToken ct = default);

    // — Segment triangulation feed (match_segments × DormedexMatch, in-process) ───

    /// <summary>Per-match DNA segments for one profile, for triangulation, with match names.</summary>
    Task<IReadOnlyList<MatchSegment>> GetMatchSegmentsAsync(int limit, CancellationToken ct = default);

    /// <summary>Known ICW relationships keyed (min,max) for one profile (for endogamy masking).</summary>
    Task<HashSet<(long A, long B)>> GetIcwPairsAsync(int limit, CancellationToken ct = default);

    /// <summary>Best names for a set of relative ids (shallowest repository title, falling back to the person name).</summary>
    Task<IReadOnlyDictionary<long, string>> GetNamesAsync(IReadOnlyCollection<long> relativeIds,
        CancellationToken ct = default);

    /// <summary>WIC input: the endogamy/other-parent kin of <paramref name="profileId"/>'s <paramref name="topN"/> strongest matches, over the matching edges DMA DERIVES from DNAMatches' ICW.</summary>
    Task<IcwMatrixInput> GetIcwMatrixInputAsync(long profileId, int topN, CancellationToken ct = default);
}
