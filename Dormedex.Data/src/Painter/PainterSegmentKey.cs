namespace Dormedex.Data.Painter;

/// <summary>
/// Logical key for a painted segment. Segments on the same chromosome can
/// legitimately overlap (heritage vs IBD), so the key includes LinkId + Person.
/// </summary>
public sealed record PainterSegmentKey(
    long LinkId,
    string PersonGuid,
    int Chr,
    double Start,
    double End);
