namespace Dormedex.Core.Data;

/// <summary>Row returned by MRCA member listing — one person with their shared cM, segment count and MRCA note.</summary>
public sealed record MrcaMemberRow(
    long   RelativeId,
    string Name,
    long?  Status,
    double SharedCm,
    int    Segments,
    string Side,
    string MrcaNote);

/// <summary>Row returned by segment-data analysis — one person's shared segments with chromosomal coordinates.</summary>
public sealed record SegmentAnalysisRow(
    long   RelativeId,
    string Name,
    int    Chr,
    double Start,
    double End,
    double Cm,
    string Side,
    string GroupName,
    string ColorHex);

/// <summary>Row returned by group-events query — one L1 ancestor with their vital/BMDM summary text.</summary>
public sealed record GroupEventRow(
    string AncestorName,
    string EventSummary,
    long?  BirthYear);

/// <summary>Row returned by group-compare queries — one relative entry with metadata for multi-group comparison.</summary>
public sealed record GroupCompareRow(
    long   RelativeId,
    string RelativeName,
    string AncestorName,
    string Spouse,
    string LineOfAscent,
    long   Seq,
    string Side,
    long?  BirthYear,
    string BirthPlace,
    long?  DeathYear,
    string DeathPlace)
{
    /// <summary>
    /// Kept outside the positional parameters, so it is set with an object initializer or a with
    /// expression and stays null until then. It still counts in the record's value equality, so
    /// rows differing only by group compare unequal.
    /// </summary>
    public string GroupName { get; init; }
}

/// <summary>One person in the ICW matrix — their ID, name, and shared cM with the anchor person.</summary>
public sealed record IcwMatrixMember(
    long   RelativeId,
    string Name,
    double SharedCm);
