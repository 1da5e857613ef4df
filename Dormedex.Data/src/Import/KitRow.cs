namespace Dormedex.Data.Import;

/// <summary>One parsed match row.</summary>
public sealed record KitMatch(string Key, string Name)
{
    /// <summary>
    /// Only Key and Name are required. Unset strings stay null, and unset numbers stay 0.
    /// </summary>
    public string? ContactName { get; init; }
    public string? Sex { get; init; }
    /// <summary>ancestral pedigree-panel side (or an mDNA qualifier) — e.g. "4C1", "paternal".</summary>
    public string? Side { get; init; }
    public string? Email { get; init; }
    public string? MaternalHaplogroup { get; init; }
    public string? PaternalHaplogroup { get; init; }
    public string? Surnames { get; init; }
    /// <summary>
    /// 0 means either no shared cM or a value that was never supplied. The record does not tell
    /// them apart.
    /// </summary>
    public double SharedCm { get; init; }
    public int Segments { get; init; }
    public double LongestSegment { get; init; }
    public string? Notes { get; init; }
    public string? TreeUrl { get; init; }
    public string? ProfileUrl { get; init; }
    /// <summary>ethnicity communities the match shares with the subject (Ancestry) or the estimated region (FTDNA ethnicity estimate).</summary>
    public string? Ethnicity { get; init; }
    /// <summary>where the match lives (FTDNA personal-page Location) — the geographic cluster.</summary>
    public string? Locations { get; init; }
}

public sealed record KitIcw(string Key1, string Key2, double TotalCm, int Segments);

/// <summary>
/// Coordinates are kept as given. Nothing here checks that Start is not after End.
/// </summary>
public sealed record KitSegment(string MatchKey, int Chr, double Start, double End, double Cm, int Snps);
