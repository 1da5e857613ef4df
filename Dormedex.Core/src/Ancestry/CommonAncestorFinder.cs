namespace Dormedex.Core.Ancestry;

/// <summary>
/// A shared ancestor: the same commonality reduced to one record, carrying the
/// generation depth in each profile. This type only carries the overlap and
/// its depths.
/// </summary>
public readonly record struct SharedAncestor(
    AncestorEntry Canonical,
    long ProfileSeq,
    long MatchSeq,
    int ProfileGeneration,
    int MatchGeneration);

/// <summary>
/// Common-ancestor matching: the Seq convention for generation depth, a
/// surname index, and a birth year and birthplace filter.
/// </summary>
public static class CommonAncestorFinder
{
    /// <summary>Generation depth of an ahnentafel number. Seq 0 has no defined depth.</summary>
    public static int GenerationOf(long seq) =>
        seq > 0 ? (int)Math.Floor(Math.Log2(seq)) : 0;

    /// <summary>
    /// Place identity: the letters of the first comma-separated part of the
    /// place, lower-cased. Empty when the place is absent.
    /// </summary>
    public static string PlaceKey(string? place) =>
        string.IsNullOrWhiteSpace(place) ? "" : new string(place.Split(',')[0].Where(char.IsLetter).ToArray()).ToLowerInvariant();

    /// <summary>
    /// "Unknown" placeholders are excluded so they are not indexed or matched as a surname.
    /// </summary>
    private static bool IsUsableSurname(string? s) =>
        !string.IsNullOrWhiteSpace(s) && !s.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when either place is absent or both name the same location.</summary>
    private static bool PlacesCompatible(string a, string b) =>
        a.Length == 0 || b.Length == 0 || a == b;

    /// <summary>
    /// Shared-ancestor query. Both inputs are canonical anonymised profiles and
    /// the output carries no real names. Profile entries are indexed by
    /// surname in memory; each match entry is then looked up in that index.
    /// <para>
    /// Matching: standardized surname equality, then birth year within
    /// tolerance, and a compatible birthplace.
    /// </para>
    /// </summary>
    public static IReadOnlyList<SharedAncestor> Find(
        IReadOnlyList<AncestorEntry> profile,
        IReadOnlyList<AncestorEntry> match,
        int birthYearTolerance = 2)
    {
        // Index the profile by surname. A surname may be held by several
        // distinct ancestors (different seqs), so the bucket is a list and the
        // nearest birth year within tolerance is taken below.
        var bySurname =
            new Dictionary<string, List<AncestorEntry>>(
                StringComparer.OrdinalIgnoreCase);

        foreach (var entry in profile)
        {
            if (IsUsableSurname(entry.StdSurname) && entry.BirthYear is not null)
            {
                // Lookup ignores case, so "Smith" and "SMITH" share one bucket keyed by whichever
                // spelling came first.
                if (!bySurname.TryGetValue(entry.StdSurname!, out var bucket))
                    bySurname[entry.StdSurname!] = bucket = [];
                bucket.Add(entry);
            }
        }

        var shared = new List<SharedAncestor>();
        var seenSeqs = new HashSet<long>();

        foreach (var entry in match)
        {
            // Entries without a usable surname or birth year can never match, mirroring the filter
            // applied when indexing the profile.
            if (!IsUsableSurname(entry.StdSurname) || entry.BirthYear is null) continue; // null-surname guard
            if (!bySurname.TryGetValue(entry.StdSurname!, out var candidates)) continue;

            // A candidate must have a compatible birthplace; a missing place on
            // either side counts as compatible.
            var matchPlace = PlaceKey(entry.BirthPlace);
            // Null means no candidate passed both the year and place tests; such match entries are
            // skipped.
            AncestorEntry? best = null;
            var bestDelta = int.MaxValue;
            foreach (var candidate in candidates)
            {
                // Non-null by construction, since only profile entries with a birth year are
                // indexed.
                var delta = Math.Abs(candidate.BirthYear!.Value - entry.BirthYear.Value);
                // Tolerance is inclusive: with the default 2, a profile year 1850 accepts match
                // years 1848 through 1852.
                if (delta > birthYearTolerance || !PlacesCompatible(PlaceKey(candidate.BirthPlace), matchPlace)) continue;
                // Strict less-than keeps the earliest candidate in profile order when two birth
                // years are equally close.
                if (delta < bestDelta) { best = candidate; bestDelta = delta; }
            }

            if (best is null) continue;
            var ancestor = best.Value;
            // Dedup is keyed on the profile seq, so the first match entry to pick a given profile
            // ancestor wins; later match entries that resolve to the same seq are dropped,
            // whatever their own seq or delta.
            if (!seenSeqs.Add(ancestor.Seq)) continue; // already reported this commonality via another descendant

            shared.Add(new SharedAncestor(
                Canonical: ancestor,
                ProfileSeq: ancestor.Seq,
                MatchSeq: entry.Seq,
                ProfileGeneration: GenerationOf(ancestor.Seq),
                MatchGeneration: GenerationOf(entry.Seq)));
        }

        return shared;
    }
}
