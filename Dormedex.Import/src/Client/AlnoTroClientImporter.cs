/*
 * Copies DNA-match data from a client SQLite file into the target database, one vendor at a time.
 * ImportAsync backs up the target, opens the client file, and resolves the profile's own person id
 * once through ResolveKitRelativeIdAsync, which creates a placeholder person row when none is set.
 * Each selected vendor then runs in its own transaction inside target.WriteAsync. Keys are
 * preloaded, the vendor importer fills the writer, segments are linked, and the transaction
 * commits. A vendor failure becomes a warning on its tally, while a failure outside the loop marks
 * the whole result failed.
 */
using Dormedex.Core.Import;
using Dormedex.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dormedex.Import.Client;

/// <summary>
/// Top-level orchestrator: backup, then for each vendor (GEDmatch, FTDNA, Ancestry,
/// MyHeritage, 23andMe), stream matches out of its client SQLite into the target,
/// one transaction per vendor. A vendor that fails is recorded as a warning and
/// the remaining vendors still run.
/// </summary>
public sealed class AlnoTroClientImporter
{
    private readonly ILogger _log;

    /// <summary>
    /// Logging is optional; without a logger every message goes to the no-op NullLogger.
    /// </summary>
    public AlnoTroClientImporter(ILogger<AlnoTroClientImporter>? log = null) =>
        _log = log ?? NullLogger<AlnoTroClientImporter>.Instance;

    public async Task<ImportResult> ImportAsync(
        DormedexDatabase target,
        long profileId,
        string clientDbPath,
        ImportOptions options,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var result = new ImportResult();
        try
        {
            progress?.Report("Backing up database…");
            // The backup runs before anything is written; if it throws, the outer catch marks the
            // result failed and no vendor is imported.
            result.BackupPath = await target.BackupAsync(ct);

            // Read-only mode keeps the client file from being changed by the import.
            await using var client = new SqliteConnection(
                new SqliteConnectionStringBuilder
                {
                    DataSource = clientDbPath,
                    Mode = SqliteOpenMode.ReadOnly
                }.ToString());
            await client.OpenAsync(ct);
            // Resolved once and shared by every vendor, so all of them link to the same kit
            // person.
            var kitRelativeId = await ResolveKitRelativeIdAsync(target, profileId, ct);

            // Array order is run order; Source is only the key for option filtering and key
            // preloading, so 23andMe (1) still runs last.
            var vendors = new (int Source, string Name, Action<ImportContext> Run)[]
            {
                (VendorSource.GedMatch, "GEDmatch", VendorImporters.ImportGedMatch),
                (VendorSource.Ftdna, "FTDNA", VendorImporters.ImportFtdna),
                (VendorSource.Ancestry, "Ancestry", VendorImporters.ImportAncestry),
                (VendorSource.MyHeritage, "MyHeritage", VendorImporters.ImportMyHeritage),
                (VendorSource.TwentyThreeAndMe, "23andMe", VendorImporters.ImportTwentyThreeAndMe),
            };

            foreach (var vendor in vendors)
            {
                if (!options.Includes(vendor.Source)) continue;
                // Cancellation is checked between vendors; a throw here bypasses the inner catch
                // and fails the whole result through the outer one.
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Importing {vendor.Name}…");
                var tally = result.Tally(vendor.Name);

                try
                {
                    await target.WriteAsync(conn =>
                    {
                        // If the vendor run or the linking throws, the transaction is disposed
                        // uncommitted, so that vendor's partial rows roll back while earlier
                        // vendors' commits stay.
                        using var txn = conn.BeginTransaction();
                        using var writer = new ImportWriter(conn, txn);
                        writer.PreloadKeys(vendor.Source);
                        vendor.Run(new ImportContext(
                            client, writer, profileId, kitRelativeId, options, tally));
                        writer.LinkSegments(profileId, kitRelativeId);
                        txn.Commit();
                        // The zero is not used; it only gives the delegate a task to return.
                        return Task.FromResult(0);
                    }, ct);
                    _log.LogInformation(
                        "Imported {Vendor}: {People} people, {Matches} matches, {Segs} segments, {Icws} ICWs",
                        vendor.Name, tally.PeopleCreated, tally.MatchesLinked, tally.Segments, tally.Icws);
                }
                catch (Exception e)
                {
                    _log.LogError(e, "Import of {Vendor} failed", vendor.Name);
                    // The message lands in that vendor's tally and the loop continues with the
                    // next vendor.
                    tally.Warnings.Add(vendor.Name + " import failed: " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Import failed");
            result.Succeeded = false;
            result.Error = e.Message;
        }
        return result;
    }

    /// <summary>
    /// Resolves the Kit's own Person RelativeId, creating a minimal placeholder
    /// Person row if Profile.RelativeId is unset.
    /// </summary>
    private static Task<long> ResolveKitRelativeIdAsync(
        DormedexDatabase target, long profileId, CancellationToken ct) =>
        target.WriteAsync(async conn =>
        {
            await using (var existing = conn.CreateCommand())
            {
                existing.CommandText =
                    "SELECT RelativeId FROM Profiles WHERE Id = $id";
                existing.Parameters.AddWithValue("$id", profileId);
                var existingRelativeId = await existing.ExecuteScalarAsync(ct);
                // SQLite integers arrive as long; zero or a negative value counts as unset.
                if (existingRelativeId is long present && present > 0)
                    return present;
                // Fallback for a value stored in another form, e.g. the text "42" parses to 42; a
                // NULL column fails the parse and falls through to the placeholder.
                if (existingRelativeId != null
                    && long.TryParse(existingRelativeId.ToString(), out var parsed) && parsed > 0)
                    return parsed;
            }

            await using var placeholder = conn.CreateCommand();
            // The insert names the person after the profile, and the final SELECT reads back the
            // id that the UPDATE just stored from last_insert_rowid().
            placeholder.CommandText = """
                INSERT INTO Relatives (RelativeName, IsTreeAncestor, isProfileRelative, PersonGuid)
                VALUES ((SELECT Name FROM Profiles WHERE Id = $id), 0, 1, $guid);
                UPDATE Profiles SET RelativeId = last_insert_rowid() WHERE Id = $id;
                SELECT RelativeId FROM Profiles WHERE Id = $id;
                """;
            placeholder.Parameters.AddWithValue("$id", profileId);
            // Each placeholder gets a fresh GUID.
            placeholder.Parameters.AddWithValue("$guid", Guid.NewGuid().ToString());
            return Convert.ToInt64(await placeholder.ExecuteScalarAsync(ct));
        }, ct);
}
