using Dormedex.Core.Dna;

namespace Dormedex.Core.Data;

public sealed record SegmentAnalysisRow(long RelativeId, string Relative, int Chr, double StartPoint,
    double EndPoint, double cM, string Side, string? FamilyGroup, string FamilyGroupColor);

public interface IAnalysisRepository
{
    /// <summary>
    /// Returns segments ordered by chromosome then start; chr null means all chromosomes, exclude
    /// may be empty.
    /// </summary>
    Task<IReadOnlyList<SegmentAnalysisRow>> GetSegmentAnalysisAsync(long profileId, int? chr,
        IReadOnlyList<FalsePositiveRegion> exclude, int limit, CancellationToken ct = default);
}
