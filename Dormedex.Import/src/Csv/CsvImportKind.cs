using Dormedex.Core;

namespace Dormedex.Import.Csv;

/// <summary>Which Gedmatch download family a CSV belongs to.</summary>
public enum CsvImportKind { Relatives, Segments, Icws, Trees }
