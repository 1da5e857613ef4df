/*
 * Immutable positional records with value equality; each carries one row of match, segment,
 * in-common-with, note or link data, with no behaviour of its own.
 */
using System;

namespace Dormedex.Core.Model;

/// <summary>
/// Row records for matches, shared segments, in-common-with matches, notes and
/// links. Nullable columns use <c>double?</c> / <c>int?</c> / <c>long?</c>.
/// </summary>
public sealed record MatchListRow(
    long RelativeId,
    string Name,
    string? Sex,
    double? DnaShared,
    double? LargestSegment,
    long? SegmentCount,
    string? Relationship,
    string? Side,
    string? FamilyGroup,
    long? Status,
    long? DataSource,
    string? ContactEmail);

/// <summary>
/// Chromosome and both base-pair bounds are required, while cM and SNP count may be absent.
/// </summary>
public sealed record DormedexSegment(
    long MatchRelativeId,
    int? MatchSource,
    int Chr,
    double StartBp,
    double EndBp,
    double? Cm,
    long? Snps);

public sealed record DormedexIcwRow(
    long OtherRelativeId,
    string? OtherName,
    int? MatchSource,
    double? SharedCm,
    long? NumSegments);

/// <summary>
/// Dates stay as unparsed strings.
/// </summary>
public sealed record DormedexNote(
    long Id,
    string? DateCreated,
    string? DateUpdated,
    string? Text);

/// <summary>
/// DataSource is int? here but long? on MatchListRow.
/// </summary>
public sealed record DormedexLink(
    long Id,
    int? DataSource,
    string? Url,
    string? Kind);
