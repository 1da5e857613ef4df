/*
 * Keeps per-source counts for an import run and sums them into run-wide totals. Callers fetch or
 * create a source's tally through Tally and then raise its counters.
 */
namespace Dormedex.Core.Import;

/// <summary>
/// What an import run did, per source file and in total.
/// </summary>
public sealed class ImportTally
{
    public ImportTally(string source) => Source = source;

    public string Source { get; }
    public int PeopleCreated { get; set; }
    public int MatchesLinked { get; set; }
    public int Segments { get; set; }
    public int Icws { get; set; }
    public int Skipped { get; set; }
    public List<string> Warnings { get; } = new();
}

public sealed class ImportResult
{
    public List<ImportTally> Tallies { get; } = new();

    /// <summary>Path of the backup taken before import, if one was made.</summary>
    public string? BackupPath { get; set; }

    public bool Succeeded { get; set; } = true;
    public string? Error { get; set; }

    /// <summary>
    /// Totals are recomputed by summing every tally on each read, so they are 0 when no tallies
    /// exist.
    /// </summary>
    public int TotalPeople => Tallies.Sum(t => t.PeopleCreated);
    public int TotalMatches => Tallies.Sum(t => t.MatchesLinked);
    public int TotalSegments => Tallies.Sum(t => t.Segments);
    public int TotalIcws => Tallies.Sum(t => t.Icws);

    /// <summary>
    /// Matching on Source is exact and case-sensitive. The first call for a source appends a new
    /// tally, and later calls return that same object.
    /// </summary>
    public ImportTally Tally(string source)
    {
        var existing = Tallies.FirstOrDefault(t => t.Source == source);
        if (existing is not null) return existing;
        var created = new ImportTally(source);
        Tallies.Add(created);
        return created;
    }
}
