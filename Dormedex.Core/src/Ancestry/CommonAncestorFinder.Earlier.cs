namespace Dormedex.Core.Ancestry;

/// <summary>One analyzed tree member's ancestor entry, reduced to the fields named-ancestor
/// finding needs. <paramref name="Seq"/> is the Ahnentafel number (1 = subject); the two
/// people share an ancestor at Ahnentafel number <c>S</c> when both have ancestor number
/// <c>S</c> in their chart.</summary>
public readonly record struct AncestorEntry(
    long Seq,
    string StdSurname,
    string Name,
    int? BirthYear,
    string BirthPlace,
    int? DeathYear,
    string DeathPlace);

/// <summary>An ancestor shared by the profile person and a match person. <paramref name="Canonical"/>
/// carries the ancestor's name and events (the profile person's own entry); the two sequence
/// fields say where the ancestor sits in each person's own chart, which is what the UI needs to
/// open both charts at the ancestor. The generation fields are each sequence number's
/// generation (0 = root).</summary>
public readonly record struct SharedAncestor(
    AncestorEntry Canonical,
    long ProfileSeq,
    long MatchSeq,
    int ProfileGeneration,
    int MatchGeneration);

/// <summary>Named known-ancestor finding.</summary>
public static class CommonAncestorFinder
{
    /// <summary>Generation of an Ahnentafel sequence number — its binary length minus one
    /// (1 → 0, 2–3 → 1, 4–7 → 2).</summary>
    public static int GenerationOf(long seq) =>
        seq <= 0 ? 0 : (int)Math.Floor(Math.Log2(seq));

    /// <summary>Birth place → location key: the first comma-separated piece with
    /// digits, spaces, dashes, punctuation and fractions removed, lower-cased.</summary>
    public static string PlaceKey(string? place)
    {
        // A null or blank place yields an empty key, and PlacesCompatible accepts an empty key
        // against any other key.
        if (string.IsNullOrWhiteSpace(place))
            return "";
        // Only the part before the first comma counts, so "Uppsala, Sweden" gives "uppsala". A
        // place with no comma is kept whole.
        var first = place.Split(',')[0];
        // Keep only letters (char.IsLetter) — accented letters count.
        return new string(first.Where(char.IsLetter).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// The "Unknown" placeholder is matched case-insensitively, so such ancestors never take part
    /// in matching.
    /// </summary>
    private static bool IsUsableSurname(string s) =>
        !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>Locations compatible when one is empty or they are equal.</summary>
    private static bool PlacesCompatible(string a, string b) =>
        a.Length == 0 || b.Length == 0 || a == b;

    /// <summary>Finds ancestors shared by the profile person and a match person, each described
    /// by their analyzed chart (<paramref name="profile"/> / <paramref name="match"/> entries,
    /// subject excluded). For each match ancestor, in the given order, the profile ancestor with
    /// the same standardized surname, a birth year within tolerance, a compatible birth place and
    /// the smallest birth-year difference wins (the first such on a tie); each
    /// profile ancestor is used at most once.</summary>
    public static IReadOnlyList<SharedAncestor> Find(
        IReadOnlyList<AncestorEntry> profile,
        IReadOnlyList<AncestorEntry> match,
        int birthYearTolerance = 2)
    {
        // Profile ancestors grouped by StdSurname (usable, known birth year).
        var byName = new Dictionary<string, List<AncestorEntry>>(StringComparer.OrdinalIgnoreCase);
        // Each group keeps profile order, and that order decides the winner when birth-year
        // differences are equal.
        foreach (var p in profile)
        {
            if (!IsUsableSurname(p.StdSurname) || p.BirthYear is null)
                continue;
            if (!byName.TryGetValue(p.StdSurname, out var group))
                byName[p.StdSurname] = group = new();
            group.Add(p);
        }

        var shared = new List<SharedAncestor>();
        // Entries are keyed by Seq, so two profile entries with the same Seq count as one
        // ancestor.
        var usedProfileSeqs = new HashSet<long>();

        foreach (var m in match)
        {
            if (!IsUsableSurname(m.StdSurname) || m.BirthYear is null)
                continue;
            if (!byName.TryGetValue(m.StdSurname, out var group))
                continue;

            var mPlace = PlaceKey(m.BirthPlace);
            AncestorEntry? best = null;
            // The start value is above any tolerated difference, so the first candidate within
            // tolerance always takes the slot.
            var bestDiff = int.MaxValue;
            foreach (var p in group)
            {
                // The tolerance is inclusive: 1850 against 1852 gives 2, which the default
                // tolerance of 2 accepts.
                var diff = Math.Abs(p.BirthYear!.Value - m.BirthYear!.Value);
                if (diff > birthYearTolerance || !PlacesCompatible(PlaceKey(p.BirthPlace), mPlace))
                    continue;
                // A strict `<` keeps the first entry on a tie.
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = p;
                }
            }
            // A match ancestor whose best candidate was already claimed is dropped, and the
            // next-best candidate is not tried.
            if (best is not { } found || !usedProfileSeqs.Add(found.Seq))
                continue;

            // The profile entry becomes Canonical, so the name and events always come from the
            // profile side.
            shared.Add(new SharedAncestor(
                found, found.Seq, m.Seq, GenerationOf(found.Seq), GenerationOf(m.Seq)));
        }
        return shared;
    }
}
