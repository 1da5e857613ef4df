using System.Globalization;
using CsvHelper;
using Dormedex.Core.Import;
using Dormedex.Data;
using Dormedex.Import.Client;

namespace Dormedex.Import.Csv;

/// <summary>
/// Reads one CSV download through a template and writes its rows into the same tables, through
/// the same writer and row rules, as the client database import; one transaction per file.
/// </summary>
public sealed class CsvImporter
{
    /// <summary>The fields a row of each family cannot do without.</summary>
    private static readonly Dictionary<CsvImportKind, string[]> Required = new()
    {
        [CsvImportKind.Relatives] = [nameof(CsvField.PrimaryKey)],
        [CsvImportKind.Segments] = [nameof(CsvField.MatchKey2), nameof(CsvField.Chromosome),
            nameof(CsvField.StartPoint), nameof(CsvField.EndPoint)],
        [CsvImportKind.Icws] = [nameof(CsvField.MatchKey1), nameof(CsvField.MatchKey2)],
        [CsvImportKind.Trees] = [nameof(CsvField.RelativeKey), nameof(CsvField.Seq)],
    };

    public Task<ImportTally> ImportAsync(DormedexDatabase db, long profileId, long kitRelativeId, int vendor,
        CsvTemplate template, string path, ImportOptions options, CancellationToken ct = default) =>
        db.WriteInTransactionAsync((conn, tx) =>
        {
            var tally = new ImportTally(VendorSource.DisplayName(vendor));
            using var writer = new ImportWriter(conn, tx);
            writer.PreloadKeys(vendor);
            // The row helpers read no client file, so the target connection stands in for it.
            var c = new ImportContext(conn, writer, profileId, kitRelativeId, options, tally);
            using var csv = CsvReader.FromFile(path, new CsvReaderOptions { HasHeader = template.HasHeaderRow });
            var treesCleared = new HashSet<long>();

            // A blank or missing cell reads as null.
            string? F(string field) =>
                template.Columns.TryGetValue(field, out var col) && csv.GetString(col - 1).Trim() is { Length: > 0 } v ? v : null;
            double? D(string field) =>
                double.TryParse(F(field), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            long? L(string field) => D(field) is { } v ? (long)v : null;
            // 23andMe keys may come as profile URLs; the same key rule holds in every family.
            string? Key(string field) =>
                vendor == VendorSource.TwentyThreeAndMe && F(field) is { } k ? VendorKeyRules.StripTwentyThreeUrl(k) : F(field);

            while (csv.Read())
            {
                ct.ThrowIfCancellationRequested();
                if (csv.RowNumber == 1)
                    foreach (var field in Required[template.Kind])
                        if (!template.Columns.TryGetValue(field, out var col) || col > csv.FieldCount)
                            throw new InvalidDataException($"{template.Name}: the file has no column for {field}.");

                switch (template.Kind)
                {
                    case CsvImportKind.Relatives:
                        var info = new PersonInfo(F(nameof(CsvField.RelativeName)), F(nameof(CsvField.Sex)),
                            F(nameof(CsvField.Email)), F(nameof(CsvField.MaternalHaplogroup)),
                            F(nameof(CsvField.PaternalHaplogroup)), F(nameof(CsvField.SurnameList)));
                        VendorImporters.ResolveMatch(c, vendor, Key(nameof(CsvField.PrimaryKey)), in info,
                            D(nameof(CsvField.TotalCms)), D(nameof(CsvField.LargestSegment)),
                            L(nameof(CsvField.TotalSegments)), null);
                        break;
                    case CsvImportKind.Segments:
                        // A MyHeritage chromosome match carries both keys in one; the match is the second half.
                        var matchKey = Key(nameof(CsvField.MatchKey2));
                        if (vendor == VendorSource.MyHeritage && VendorKeyRules.SplitMyHeritageKey(matchKey) is { } pair)
                            matchKey = pair.B;
                        var chr = F(nameof(CsvField.Chromosome)) is "X" or "x" ? 23 : (int)(L(nameof(CsvField.Chromosome)) ?? 0);
                        VendorImporters.ImportSegment(c, vendor, matchKey, chr,
                            D(nameof(CsvField.StartPoint)), D(nameof(CsvField.EndPoint)),
                            D(nameof(CsvField.Cms)), L(nameof(CsvField.Snps)));
                        break;
                    case CsvImportKind.Icws:
                        VendorImporters.ImportIcw(c, vendor, Key(nameof(CsvField.MatchKey1)), Key(nameof(CsvField.MatchKey2)),
                            D(nameof(CsvField.Cms)), L(nameof(CsvField.NumSegments)));
                        break;
                    case CsvImportKind.Trees:
                        // Trees hang off people already imported; as with segments, an unknown key is skipped.
                        var owner = Key(nameof(CsvField.RelativeKey)) is { } rk ? writer.TryGetPerson(vendor, rk) : null;
                        var seq = L(nameof(CsvField.Seq)) ?? 0;
                        if (owner is null || seq < 1) { tally.Skipped++; break; }
                        // The file's rows replace the person's stored tree rather than adding to it.
                        if (treesCleared.Add(owner.Value)) writer.ClearTree(owner.Value);
                        var surname = F(nameof(CsvField.Surname));
                        writer.InsertAncestor(owner.Value, seq,
                            F(nameof(CsvField.TreeName)) ?? $"{F(nameof(CsvField.GivenName))} {surname}".Trim(),
                            surname, seq == 1 ? null : seq % 2 == 0 ? "M" : "F",
                            L(nameof(CsvField.BirthYear)), F(nameof(CsvField.BirthPlace)),
                            L(nameof(CsvField.DeathYear)), F(nameof(CsvField.DeathPlace)));
                        tally.MatchesLinked++;
                        break;
                }
            }
            writer.LinkSegments(profileId, kitRelativeId);
            return Task.FromResult(tally);
        }, ct: ct);
}
