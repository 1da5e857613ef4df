namespace Dormedex.Core.Model;

/// <summary>
/// The open-picker row: a candidate database file with its peek statistics.
/// </summary>
/// <param name="FilePath">The full path of the database file.</param>
/// <param name="SchemaVersion">The database's schema version.</param>
/// <param name="SizeBytes">The file size, for the picker's metadata line.</param>
/// <param name="PersonCount">The number of people in the file.</param>
/// <param name="MatchCount">The number of matches in the file.</param>
/// <param name="IcwCount">The number of in-common-with rows in the file.</param>
public sealed record DatabaseInfo(
    string FilePath,
    long SchemaVersion,
    long SizeBytes,
    long PersonCount,
    long MatchCount,
    long IcwCount);

/// <summary>
/// The connected database's counts, shown in the statistics panel.
/// </summary>
/// <param name="ProfileCount">The number of people in the file.</param>
/// <param name="TesterCount">The number of tester↔match pairs.</param>
/// <param name="TreeAncestorCount">The number of person↔tree rows.</param>
/// <param name="MatchListRowCount">The number of match-list rows.</param>
/// <param name="SegmentMatchCount">The number of segment-match rows.</param>
/// <param name="IcwCount">The number of in-common-with matches.</param>
/// <param name="AhnentafelRowCount">The number of Ahnentafel list rows.</param>
public sealed record DatabaseSummary(
    long ProfileCount,
    long TesterCount,
    long TreeAncestorCount,
    long MatchListRowCount,
    long SegmentMatchCount,
    long IcwCount,
    long AhnentafelRowCount);
