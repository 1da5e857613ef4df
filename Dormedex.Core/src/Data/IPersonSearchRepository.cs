using Dormedex.Core.Search;

namespace Dormedex.Core.Data;

/// <summary>
/// Read and bulk-write access to person fields; every search is capped by its limit argument.
/// </summary>
public interface IPersonSearchRepository
{
    /// <summary>
    /// Searches one field for the given text.
    /// </summary>
    Task<IReadOnlyList<PersonSearchHit>> SearchAsync(PersonSearchField field, string text, int limit = 500, CancellationToken ct = default);

    /// <summary>
    /// Searches several fields at once for the given text.
    /// </summary>
    Task<IReadOnlyList<PersonSearchHit>> QuickSearchAsync(string text, int limit = 500, CancellationToken ct = default);

    /// <summary>
    /// Multi-criterion search. <paramref name="matchAll"/> selects whether all criteria or any
    /// criterion must match.
    /// </summary>
    Task<IReadOnlyList<PersonSearchHit>> AdvancedSearchAsync(IReadOnlyList<SearchCriterion> criteria, bool matchAll, int limit = 500, CancellationToken ct = default);

    /// <summary>Global find-and-replace preview: counts how many rows in the given field contain the old string.</summary>
    Task<long> CountFieldMatchesAsync(PersonSearchField field, string oldText, CancellationToken ct = default);

    /// <summary>Replaces every occurrence of oldText with newText in the given field. Returns the row count affected.</summary>
    Task<long> ReplaceAllAsync(PersonSearchField field, string oldText, string newText, CancellationToken ct = default);
}
