using System.Text.RegularExpressions;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Import;
using Dormedex.Data;
using Dormedex.Import.Client;

namespace Dormedex.Import.Gedcom;

/// <summary>
/// Reads a GEDCOM file and replaces the kit person's ancestor tree (Ahnentafels) with the
/// ancestors of the file's individual who is the kit person: that individual is 1, a father 2n,
/// a mother 2n+1 (AhnentafelMath). <see cref="ImportTally.MatchesLinked"/> counts the rows written.
/// </summary>
public sealed class GedcomImporter
{
    private sealed class Individual
    {
        public string? Name, Surname, Sex, BirthDate, BirthPlace, DeathDate, DeathPlace, ChildOf;
    }

    private sealed class Family
    {
        public string? Husband, Wife;
    }

    public async Task<ImportTally> ImportAsync(DormedexDatabase db, long kitRelativeId, string path,
        CancellationToken ct = default)
    {
        var people = new Dictionary<string, Individual>();
        var families = new Dictionary<string, Family>();
        Read(await File.ReadAllLinesAsync(path, ct), people, families);

        return await db.WriteInTransactionAsync(async (conn, tx) =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT RelativeName FROM Relatives WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", kitRelativeId);
            var kitName = await cmd.ExecuteScalarAsync(ct) as string ?? "";
            // A GEDCOM header names no individual, so the root is the one named as the kit person.
            var root = people.Values.FirstOrDefault(p => p.Name is not null && string.Equals(
                    SurnameNormalizer.KeepLettersAndSpaces(p.Name), SurnameNormalizer.KeepLettersAndSpaces(kitName),
                    StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(
                    $"The GEDCOM has no individual named \"{kitName}\" (the active profile's kit person) to root the tree at.");

            var tally = new ImportTally("GEDCOM");
            using var writer = new ImportWriter(conn, tx);
            writer.ClearTree(kitRelativeId);
            Write(root, 1);
            return tally;

            void Write(Individual p, long seq)
            {
                writer.InsertAncestor(kitRelativeId, seq, p.Name, p.Surname, p.Sex,
                    Year(p.BirthDate), p.BirthPlace, Year(p.DeathDate), p.DeathPlace);
                tally.MatchesLinked++;
                // A loop in the file's families would double seq past long's range: the walk stops first.
                if (seq > long.MaxValue / 4 || p.ChildOf is null || !families.TryGetValue(p.ChildOf, out var fam)) return;
                if (fam.Husband is { } h && people.TryGetValue(h, out var father)) Write(father, AhnentafelMath.FatherSeq(seq));
                if (fam.Wife is { } w && people.TryGetValue(w, out var mother)) Write(mother, AhnentafelMath.MotherSeq(seq));
            }
        }, ct: ct);
    }

    /// <summary>
    /// Lines are "level [@xref@] TAG [value]". Kept: INDI NAME (the first), SEX, FAMC (the first),
    /// BIRT/DEAT DATE and PLAC; FAM HUSB and WIFE.
    /// </summary>
    private static void Read(string[] lines, Dictionary<string, Individual> people, Dictionary<string, Family> families)
    {
        Individual? person = null;
        Family? family = null;
        string? eventTag = null;
        foreach (var line in lines)
        {
            var parts = line.Trim().Split(' ', 3);
            if (parts.Length < 2 || !int.TryParse(parts[0], out var level)) continue;
            var value = parts.Length == 3 ? parts[2].Trim() : null;
            if (level == 0)
            {
                person = value == "INDI" ? people[parts[1]] = new Individual() : null;
                family = value == "FAM" ? families[parts[1]] = new Family() : null;
                continue;
            }
            if (level == 1) eventTag = parts[1];
            if (person is not null)
                switch (level, parts[1])
                {
                    case (1, "NAME") when person.Name is null && value is not null:
                        person.Name = Regex.Replace(value.Replace('/', ' '), @"\s+", " ").Trim();
                        person.Surname = value.Split('/') is [_, var s, ..] && s.Trim().Length > 0 ? s.Trim() : null;
                        break;
                    case (1, "SEX"): person.Sex = value; break;
                    case (1, "FAMC"): person.ChildOf ??= value; break;
                    case (2, "DATE") when eventTag == "BIRT": person.BirthDate = value; break;
                    case (2, "PLAC") when eventTag == "BIRT": person.BirthPlace = value; break;
                    case (2, "DATE") when eventTag == "DEAT": person.DeathDate = value; break;
                    case (2, "PLAC") when eventTag == "DEAT": person.DeathPlace = value; break;
                }
            else if (family is not null && level == 1)
                if (parts[1] == "HUSB") family.Husband = value;
                else if (parts[1] == "WIFE") family.Wife = value;
        }
    }

    /// <summary>The first four-digit number of a GEDCOM date ("ABT 1850", "12 MAR 1850").</summary>
    private static long? Year(string? date) =>
        date is not null && Regex.Match(date, @"\d{4}") is { Success: true } m ? long.Parse(m.Value) : null;
}
