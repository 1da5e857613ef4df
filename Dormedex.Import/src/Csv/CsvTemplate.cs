using Dormedex.Core.Data;

namespace Dormedex.Import.Csv;

/// <summary>
/// A CSV layout: the download family it reads and the 1-based column of each field it maps,
/// keyed by the <see cref="CsvField"/> constant's name.
/// </summary>
public sealed record CsvTemplate(string Name, CsvImportKind Kind, bool HasHeaderRow,
    IReadOnlyDictionary<string, int> Columns)
{
    /// <summary>
    /// A user template: DatabaseTable (Kind) names the family, an unknown one reads as Relatives;
    /// InputColumns holds "Field=Column" pairs split by commas or semicolons, and a pair whose
    /// column is blank or not a number leaves that field unmapped.
    /// </summary>
    public static CsvTemplate FromDto(CsvTemplateDto dto) => new(
        dto.Name,
        Enum.TryParse(dto.Kind, true, out CsvImportKind kind) ? kind : CsvImportKind.Relatives,
        dto.HasHeaderRow,
        dto.InputColumns.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Where(p => p.Length == 2 && int.TryParse(p[1], out var col) && col > 0)
            .ToDictionary(p => p[0].Trim(), p => int.Parse(p[1]), StringComparer.OrdinalIgnoreCase));
}
