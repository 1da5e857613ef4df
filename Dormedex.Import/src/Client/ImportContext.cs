using Dormedex.Core.Import;
using Microsoft.Data.Sqlite;

namespace Dormedex.Import.Client;

/// <summary>Per-file context handed to a client driver.</summary>
public sealed record ImportContext(
    SqliteConnection Client,
    ImportWriter Writer,
    long ProfileId,            // Person.Id of the test owner (== their Profile id)
    long KitRelativeId,        // self row id for this kit
    ImportOptions Options,
    ImportTally Tally);
