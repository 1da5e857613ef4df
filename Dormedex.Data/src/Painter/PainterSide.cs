namespace Dormedex.Data.Painter;

/// <summary>Which parent a painted segment is assigned to.</summary>
public enum PainterSide
{
    Unassigned,
    Paternal,
    Maternal,
    Both,
}
