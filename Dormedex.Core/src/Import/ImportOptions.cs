namespace Dormedex.Core.Import;

/// <summary>
/// Filters and flags applied while reading a match list into the store.
/// </summary>
public sealed record ImportOptions
{
    /// <summary>Skip matches whose total shared cM is below this (default 7).</summary>
    public double MinCentimorgans { get; init; } = 7.0;

    /// <summary>Skip matches whose shared X cM is below this (default 7).</summary>
    public double MinXCentimorgans { get; init; } = 7.0;

    /// <summary>Skip matches whose shared SNP count is below this (default 0).</summary>
    public long MinSnps { get; init; } = 0;

    /// <summary>
    /// Only import matches from these source codes; null means all sources.
    /// </summary>
    public IReadOnlySet<int>? Sources { get; init; }

    /// <summary>
    /// If true, existing matches with the same kit are deleted before loading.
    /// </summary>
    public bool ReplaceExisting { get; init; }

    /// <summary>If true, ignore ICW rows whose kit keys aren't both known.</summary>
    public bool RequireKitKey { get; init; }

    /// <summary>If true, only rows of people already in the database are taken; the rest are skipped.</summary>
    public bool ImportExistingOnly { get; init; }

    /// <summary>
    /// Only null means all sources. A non-null empty set matches no code, so every source would be
    /// filtered out.
    /// </summary>
    public bool Includes(int sourceCode) => Sources is null || Sources.Contains(sourceCode);
}
