/*
 * Lists the five columns a match list can be ordered by.
 */
namespace Dormedex.Core.Model;

public enum MatchSortColumn
{
    Name,
    DnaShared,
    LargestSegment,
    SegmentCount,
    Relationship,
}
