using Dormedex.Core.Reference;

namespace Dormedex.Core.Model;

/// <summary>
/// The testing company or upload format a match came from. ColorMe is parsed
/// with <see cref="DormedexColor.TryParse"/>.
/// </summary>
public sealed record DormedexSource(
    int SourceCode,
    string Name,
    string ShortName,
    string ColorMe,
    bool DivideBasePairs,
    bool HasSegmentData,
    bool NoDelete = false)
{
    /// <summary>
    /// Parsed again on every read; nothing is cached.
    /// </summary>
    public DormedexColor? Color => DormedexColor.TryParse(ColorMe);
    /// <summary>
    /// Sources are deletable unless NoDelete is set, and NoDelete defaults to false.
    /// </summary>
    public bool CanDelete => !NoDelete;
}
