namespace Dormedex.Core.Data;

/// <summary>One row of the Surname counts list: how many people carry this standardised
/// surname among the owner's relatives, plus whether it's the owner's own family name.</summary>
public sealed record SurnameCountRow(
    string StdSurname,
    int RelativeCount,
    bool IsOwnSurname);

/// <summary>One matching relative in a surname-drilldown result: name, ancestor,
/// vital dates and places, plus the relative's MRCA group.</summary>
public sealed record SurnameAncestorRow(
    long RelativeId,
    string RelativeName,
    string AncestorName,
    long? BirthYear,
    string? BirthPlace,
    long? DeathYear,
    string? DeathPlace,
    string GroupName);

/// <summary>One MRCA cluster as exposed to the UI: the group name, the member count,
/// the total cM and the cluster's swatch colour as a hex string.</summary>
public sealed record MrcaGroupRow(
    string GroupName,
    int MemberCount,
    double TotalCm,
    string ColorHex);
