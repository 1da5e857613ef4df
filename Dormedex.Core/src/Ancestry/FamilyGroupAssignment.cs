namespace Dormedex.Core.Ancestry;

/// <summary>One ancestor-table row reduced to the fields family-group assignment needs.
/// <paramref name="Seq"/> is the Ahnentafel number (1 = the profile person).</summary>
public readonly record struct AhnentafelSurnameEntry(long Seq, string StdSurname, string Name);

/// <summary>Names each ancestor's family group from the surnames of its two parents
/// (Ahnentafel numbers 2k and 2k+1): «father-mother». The father part is «Unknown» when the
/// father is missing or has no usable surname; the mother part falls back to her name's letters
/// when she has no surname, or «Unknown» when she is missing. A group with neither part known
/// gets an empty name.</summary>
public static class FamilyGroupAssignment
{
    /// <summary>Group name for every ancestor found in <paramref name="entries"/>, keyed by
    /// Ahnentafel number.</summary>
    /// <param name="assumeSingleNameIsSurname">Whether a mother whose surname is the «Unknown»
    /// placeholder is named by her name instead.</param>
    public static IReadOnlyDictionary<long, string> ComputeGroupNames(
        IEnumerable<AhnentafelSurnameEntry> entries,
        bool assumeSingleNameIsSurname = true)
    {
        // When a Seq repeats, the last entry wins.
        var bySeq = new Dictionary<long, AhnentafelSurnameEntry>();
        foreach (var e in entries)
            bySeq[e.Seq] = e;

        var names = new Dictionary<long, string>();
        // Every entry gets a name, even one with neither parent present.
        foreach (var seq in bySeq.Keys)
            names[seq] = GroupNameFor(seq, bySeq, assumeSingleNameIsSurname);
        return names;
    }

    private static string GroupNameFor(
        long seq,
        IReadOnlyDictionary<long, AhnentafelSurnameEntry> bySeq,
        bool assumeSingleNameIsSurname)
    {
        // seq*2 is the father and seq*2+1 the mother. This start stays when the father is absent
        // or has no usable surname.
        var group = "Unknown-"; // overwritten when the father has a usable surname

        // Father (seq 2k) → the first half of the name.
        if (bySeq.TryGetValue(seq * 2, out var father)
            && NonEmptySurname(father.StdSurname) is { } fatherSurname)
        {
            group = fatherSurname + "-";
        }

        // Mother (seq 2k+1) → the second half of the name.
        if (bySeq.TryGetValue(seq * 2 + 1, out var mother))
        {
            var motherSurname = mother.StdSurname ?? "";
            // With the flag off, an «Unknown» surname is kept as the mother part, giving for
            // example «Smith-Unknown».
            if (IsUnknown(motherSurname) && assumeSingleNameIsSurname)
                motherSurname = ""; // fall back to Name below, as if no surname
            // The name fallback can be empty, which leaves a name like «Smith-».
            group += motherSurname.Length == 0
                ? SurnameNormalizer.KeepLettersAndSpaces(mother.Name)
                : motherSurname;
        }
        else
        {
            group += "Unknown";
            // Only a missing mother entry can empty the name. A present mother whose part is
            // «Unknown» keeps «Unknown-Unknown».
            if (group == "Unknown-Unknown") // neither parent known
                group = "";
        }
        return group;
    }

    /// <summary>null when the surname is missing or the "Unknown" placeholder.</summary>
    private static string? NonEmptySurname(string? s) =>
        string.IsNullOrEmpty(s) || IsUnknown(s!) ? null : s;

    private static bool IsUnknown(string s) =>
        string.Equals(s, "Unknown", StringComparison.OrdinalIgnoreCase);
}
