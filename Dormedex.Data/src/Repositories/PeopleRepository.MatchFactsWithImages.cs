using Dapper;

namespace Dormedex.Data.Repositories;

// Left out of the build: reads MatchBulkData, Engines and profile_faces, which exist in no schema,
// builds a MatchFacts of another shape, and names PersonUpsertRepository paths that exist nowhere.
public sealed partial class PeopleRepository
{
    /// <summary>The matched-on segment, existence, and image paths the match workspace shows
    /// for one person.</summary>
    public Task<MatchFacts> GetMatchFactsAsync(string personGuid, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            long? id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            // An unresolved person returns empty facts with zero and false in place of values,
            // without touching the database further.
            if (id == null) return new MatchFacts(null, 0, false, null, null, null, false, null, null);
            // Only the newest bulk-data row for the person is used.
            const string BulkSql = "SELECT MatchBulkData FROM MatchBulkData WHERE MatchId = @id ORDER BY Id DESC LIMIT 1";
            const string EngineSql = "SELECT Id FROM Engines WHERE IsActive = 1 ORDER BY coalesce(DnaCount, 0) DESC, Id LIMIT 1";
            string? bulk = id == null ? null : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(BulkSql, new { id }, cancellationToken: ct)).ConfigureAwait(false);
            long engineCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(EngineSql, cancellationToken: ct)).ConfigureAwait(false);
            const string ThumbSql = "SELECT exists(SELECT 1 FROM profile_faces WHERE person_guid = @personGuid)";
            // The thumbnail paths below are built from the guid whether or not a face row exists.
            // hasFace is what says one does.
            bool hasFace = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(ThumbSql, new { personGuid }, cancellationToken: ct)).ConfigureAwait(false);
            string actualPath = @"C:\Example\Webpage\images\ImmichMatchLocalized.png";
            bool actualExists = System.IO.File.Exists(actualPath);
            return new MatchFacts(bulk, engineCount, hasFace, System.IO.Path.Combine(PersonUpsertRepository.FaceThumbDir, $"{personGuid}.jpg"), actualPath, System.IO.Path.Combine(PersonUpsertRepository.ImmichMatchDir, $"{personGuid}.png"), actualExists, 138, 201);
        }, ct);
}
