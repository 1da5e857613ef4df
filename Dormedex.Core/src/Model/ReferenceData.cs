/*
 * Indexes the source and status lists by code once, at construction, and keeps the lists in their
 * given order. Lookups accept a null or unknown code and return null, "" or false instead of
 * throwing.
 */
namespace Dormedex.Core.Model;

/// <summary>
/// The source and status lookup lists, with name resolution helpers.
/// </summary>
public sealed class ReferenceData
{
    private readonly Dictionary<int, DormedexSource> _sourcesByCode;
    private readonly Dictionary<int, DormedexStatusCode> _statusByCode;

    public ReferenceData(IReadOnlyList<DormedexSource> sources, IReadOnlyList<DormedexStatusCode> statuses)
    {
        // ToDictionary throws on a repeated code, so each list needs unique codes.
        _sourcesByCode = sources.ToDictionary(s => s.SourceCode);
        _statusByCode = statuses.ToDictionary(s => s.StatusCode);
        Sources = sources;
        Statuses = statuses;
    }

    public IReadOnlyList<DormedexSource> Sources { get; }
    public IReadOnlyList<DormedexStatusCode> Statuses { get; }

    public DormedexSource? Source(int? code) =>
        code is int c && _sourcesByCode.TryGetValue(c, out var s) ? s : null;

    public DormedexStatusCode? Status(int? code) =>
        code is int c && _statusByCode.TryGetValue(c, out var s) ? s : null;

    /// <summary>
    /// An empty ShortName is returned as it stands. Name is used only when ShortName is null.
    /// </summary>
    public string SourceName(int? code) => Source(code)?.ShortName ?? Source(code)?.Name ?? "";

    public string StatusName(int? code) => Status(code)?.Name ?? "";

    public bool DividesBasePairs(int? code) => Source(code)?.DivideBasePairs ?? false;
}
