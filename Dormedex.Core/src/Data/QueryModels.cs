/*
 * Sealed records carry data-layer query inputs and result rows, such as search criteria,
 * documents, templates and segment rows, with value-based equality.
 */
namespace Dormedex.Core.Data;

/// <summary>
/// Pairs is a set of value tuples, so each relative and matched pair is held once and a membership
/// check compares both ids.
/// </summary>
public sealed record IcwMatrixInput(
    IReadOnlyList<IcwMatrixMember> Members,
    IReadOnlySet<(long RelativeId, long MatchedId)> Pairs);

public sealed record WorkingDoc(
    long Id,
    long Seq,
    string? AncestorName,
    string Content,
    string? GroupName);

public sealed record NarrativeTemplate(
    long Id,
    string Name,
    string Content);

public sealed record FalsePositiveRow(
    long Id,
    int Chr,
    double StartMbp,
    double EndMbp);

public sealed record RelativeMrca(
    string? MrcaNote,
    string? FamilyGroup,
    IReadOnlyList<string> TreeGroups);

public sealed record PersonSearchHit(
    long RelativeId,
    string Name,
    string MatchedValue);

public sealed record SearchCriterion(
    Search.PersonSearchField Field,
    string Text);
