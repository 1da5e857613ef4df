namespace Dormedex.Core.Data;

/// <summary>A CSV template as exposed to the UI.</summary>
public sealed record CsvTemplateDto(
    long Id,
    string Name,
    string Kind,
    bool HasHeaderRow,
    string InputColumns,
    string Vendor);
