/*
 * Finds or creates a person by kit key: a key found under any of its spellings reuses that person
 * and fills only fields that are still empty. Otherwise a new Relatives row is inserted along with
 * a primary MatchKeys row. The remaining helpers shape text for storage and derive relationship
 * labels, sexes, initials, ordered pairs and segment keys.
 */
using Dormedex.Data.Merge;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Import;

public sealed partial class KitImportWriter
{
    /// <summary>
    /// Finds an existing person by a kit key or creates one, together with
    /// their primary kit key. An existing person only gains fields that are
    /// still empty.
    /// </summary>
    private static long GetOrCreatePerson(SqliteConnection conn, int source, KitMatch match,
        bool isProfileOwner, string importDate, KitImportCounts counts)
    {
        // For case-insensitive sources the lookup tries the key as given, upper-cased and
        // lower-cased. For example, "AbC" finds a stored "ABC" or "abc" but not "aBc".
        var (key, upper, lower) = KeyForms(source, match.Key);
        // The join ignores keys whose person row is gone, and the earliest key row wins.
        long? existing = Scalar(conn, """
            SELECT k.RelativeId FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId
            WHERE k.MatchKey IN ($p0, $p2, $p3) AND k.MatchSource = $p1 ORDER BY k.Id LIMIT 1
            """, key, source, upper, lower);
        long id;
        if (existing is not null)
        {
            id = existing.Value;
            counts.PersonsExisting++;
            // StatusDate is set only if it is still empty.
            Execute(conn, "UPDATE Relatives SET StatusDate = $p0 WHERE Id = $p1 AND coalesce(StatusDate, '') = ''",
                importDate, id);
            // Ethnicity and origin locations ride along on every upload: a match's
            // first appearance may have arrived without them.
            if (!string.IsNullOrWhiteSpace(match.Ethnicity) || !string.IsNullOrWhiteSpace(match.Locations))
            {
                Execute(conn, """
                    UPDATE Relatives SET
                        Ethnicity       = CASE WHEN coalesce(Ethnicity, '') = ''       THEN nullif($p0, '') ELSE Ethnicity END,
                        FamilyLocations = CASE WHEN coalesce(FamilyLocations, '') = '' THEN nullif($p1, '') ELSE FamilyLocations END
                    WHERE Id = $p2
                    """, EthnicityText(match.Ethnicity), LocationsText(match.Locations), id);
            }
            // person-card fields ride along too: only an empty field is filled
            if (!string.IsNullOrEmpty(match.Email) || !string.IsNullOrEmpty(match.MaternalHaplogroup)
                || !string.IsNullOrEmpty(match.PaternalHaplogroup) || !string.IsNullOrEmpty(match.Surnames))
            {
                // The inner coalesce keeps the stored value when the incoming one is empty.
                Execute(conn, """
                    UPDATE Relatives SET
                        ContactEmail       = CASE WHEN coalesce(ContactEmail, '') = ''       THEN coalesce(nullif($p0, ''), ContactEmail)       ELSE ContactEmail END,
                        MaternalHaplogroup = CASE WHEN coalesce(MaternalHaplogroup, '') = '' THEN coalesce(nullif($p1, ''), MaternalHaplogroup) ELSE MaternalHaplogroup END,
                        PaternalHaplogroup = CASE WHEN coalesce(PaternalHaplogroup, '') = '' THEN coalesce(nullif($p2, ''), PaternalHaplogroup) ELSE PaternalHaplogroup END,
                        SurnameList        = CASE WHEN coalesce(SurnameList, '') = ''        THEN coalesce(nullif($p3, ''), SurnameList)        ELSE SurnameList END
                    WHERE Id = $p4
                    """, match.Email ?? "", match.MaternalHaplogroup ?? "", match.PaternalHaplogroup ?? "", match.Surnames ?? "", id);
            }
            return id;
        }

        // New persons get Status 0 and IsTreeAncestor 0. Empty optional text is stored as NULL,
        // but ContactName is stored as "".
        Execute(conn, """
            INSERT INTO Relatives
                (RelativeName, Sex, ContactName, ContactEmail, MaternalHaplogroup, PaternalHaplogroup, SurnameList,
                 Status, StatusDate, DataSource, isProfileRelative, PersonGuid, IsTreeAncestor, Ethnicity, FamilyLocations)
            VALUES ($p0, $p1, $p2, nullif($p3, ''), nullif($p4, ''), nullif($p5, ''), nullif($p6, ''),
                    0, $p10, $p7, $p8, $p9, 0, nullif($p11, ''), nullif($p12, ''))
            """, match.Name, NormalizeSex(match.Sex), match.ContactName ?? "", match.Email ?? "",
            match.MaternalHaplogroup ?? "", match.PaternalHaplogroup ?? "", match.Surnames ?? "",
            source, isProfileOwner ? 1 : 0, Guid.NewGuid().ToString(), importDate,
            EthnicityText(match.Ethnicity), LocationsText(match.Locations));
        id = Scalar(conn, "SELECT last_insert_rowid()")!.Value;
        // The key is stored in the spelling given and marked primary.
        Execute(conn, """
            INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
            VALUES ($p0, $p1, $p2, $p3, 1)
            """, source, match.Key, match.Name, id);
        counts.PersonsInserted++;
        return id;
    }

    /// <summary>
    /// Bands by shared cM; for example, 17.9 gives "Distant Cousin", 72 gives "3rd Cousin", and 0
    /// or less gives "".
    /// </summary>
    internal static string Relationship(double cm) => cm switch
    {
        <= 0 => "",
        < 18 => "Distant Cousin",
        < 72 => "4th Cousin",
        < 144 => "3rd Cousin",
        < 418 => "2nd Cousin",
        < 1139 => "1st Cousin",
        _ => "Close Family",
    };

    /// <summary>The ethnicity list → the Relatives.Ethnicity shape (one entry per line).</summary>
    private static string EthnicityText(string? value) =>
        string.Join("\n", SplitList(value, ',', ';', '\n', '\r'));

    /// <summary>The origin locations → the FamilyLocations shape (';'-separated).</summary>
    private static string LocationsText(string? value) =>
        string.Join(";", SplitList(value, ';', ':', '/', '\\', '\n', '\r'));

    /// <summary>
    /// Splits on the given separators, trims, drops empty entries, and removes case-insensitive
    /// duplicates, keeping the first; for example, "Irish, irish; Scots" becomes "Irish" and
    /// "Scots".
    /// </summary>
    private static IEnumerable<string> SplitList(string? value, params char[] separators) =>
        (value ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first letter counts: "male" gives "M", "Female" gives "F", and anything else gives
    /// "".
    /// </summary>
    private static string NormalizeSex(string? value)
    {
        var v = (value ?? "").Trim().ToUpperInvariant();
        if (v.StartsWith('M')) return "M";
        if (v.StartsWith('F')) return "F";
        return "";
    }

    /// <summary>
    /// Follows ahnentafel numbering: Seq 1 is the subject with no sex set, even numbers are
    /// fathers, and odd numbers are mothers.
    /// </summary>
    private static string SexFromSeq(int seq) =>
        seq <= 1 ? "" : seq % 2 == 0 ? "M" : "F";

    /// <summary>
    /// Takes the first letters of up to two words, padded with 'X'; for example, "Ann Lee" gives
    /// "AL", "Cher" gives "CX", and a blank name gives "KX".
    /// </summary>
    internal static string Initials(string? name) =>
        string.Concat((string.IsNullOrWhiteSpace(name) ? "Kit" : name)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0])))
            .PadRight(2, 'X').Substring(0, 2);

    /// <summary>
    /// The smaller id comes first, so a pair's identity does not depend on order.
    /// </summary>
    private static (long, long) Pair(long a, long b) => a < b ? (a, b) : (b, a);

    /// <summary>The (person, chromosome, start, end) identity of a segment,
    /// positions rounded to a tenth.</summary>
    private static (long, int, long, long) SegmentKey(long personId, int chr, double start, double end)
        => (personId, chr, (long)Math.Round(start * 10), (long)Math.Round(end * 10));
}
