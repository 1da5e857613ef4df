namespace Dormedex.Data.Painter;

/// <summary>
/// One painted segment row. Immutable so callers can
/// treat it as a snapshot of the DB state and re-query when they need updates.
/// </summary>
public sealed record PainterSegment(
    long LinkId,
    long RelativeId,
    string PersonGuid,
    string Name,
    int? Source,
    int Chr,
    double Start,
    double End,
    double? Cm,
    string? SideCode,
    string? GroupName,
    bool IsConfirmed)
{
    /// <summary>
    /// Derived from SideCode on each read, never stored separately.
    /// </summary>
    public PainterSide Side => PainterLayout.SideOf(SideCode);

    /// <summary>Start expressed in megabases (double).</summary>
    public double StartMb => PainterLayout.ToMegabases(Start);

    /// <summary>End expressed in megabases (double).</summary>
    public double EndMb => PainterLayout.ToMegabases(End);

    /// <summary>
    /// Record equality means segments differing only in name, cM, side, group or confirmation share
    /// a key.
    /// </summary>
    public PainterSegmentKey Key => new(LinkId, PersonGuid, Chr, Start, End);
}
