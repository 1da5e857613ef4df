using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>Dapper implementation of <see cref="INoteLinkWriteRepository"/>.</summary>
public sealed class NoteLinkWriteRepository : INoteLinkWriteRepository
{
    private readonly DormedexDatabase _db;
    private readonly IDormedexClock   _clock;

    public NoteLinkWriteRepository(DormedexDatabase db, IDormedexClock clock)
    {
        _db    = db;
        _clock = clock;
    }

    /// <summary>
    /// Writes the note and returns its new row id. Both dates take the same stamp, so a fresh note
    /// has DateCreated equal to DateUpdated.
    /// </summary>
    public Task<long> AddNoteAsync(long relativeId, string text, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            const string sql = """
                INSERT INTO RelativeNotes (RelativeId, DateCreated, DateUpdated, ResearchNotes)
                VALUES (@relativeId, @stamp, @stamp, @text);
                SELECT last_insert_rowid();
                """;
            var stamp = _clock.Stamp();
            // last_insert_rowid() reads from this same connection, so it returns the id of the row
            // inserted just above.
            return await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, new { relativeId, stamp, text }, cancellationToken: ct));
        }, ct);

    public Task UpdateNoteAsync(long noteId, string text, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            const string sql = """
                UPDATE RelativeNotes SET ResearchNotes = @text, DateUpdated = @stamp WHERE Id = @noteId
                """;
            // Only the text and DateUpdated change; an unknown noteId matches no row and passes
            // without error.
            await conn.ExecuteAsync(new CommandDefinition(
                sql, new { noteId, text, stamp = _clock.Stamp() }, cancellationToken: ct));
            // The write delegate needs a result, so methods with nothing to return hand back 0.
            return 0;
        }, ct);

    public Task DeleteNoteAsync(long noteId, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            const string sql = "DELETE FROM RelativeNotes WHERE Id = @noteId";
            await conn.ExecuteAsync(new CommandDefinition(sql, new { noteId }, cancellationToken: ct));
            return 0;
        }, ct);

    /// <summary>
    /// kind is stored as TypeURL. The link carries the profile as well as the relative.
    /// </summary>
    public Task<long> AddLinkAsync(long profileId, long relativeId, string url, string kind,
                                   CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            const string sql = """
                INSERT INTO RelativeLinks (ProfileId, RelativeId, TheURL, TypeURL)
                VALUES (@profileId, @relativeId, @url, @kind);
                SELECT last_insert_rowid();
                """;
            return await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, new { profileId, relativeId, url, kind }, cancellationToken: ct));
        }, ct);

    public Task DeleteLinkAsync(long linkId, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            // Deleting an unknown linkId affects no rows and does not throw.
            const string sql = "DELETE FROM RelativeLinks WHERE Id = @linkId";
            await conn.ExecuteAsync(new CommandDefinition(sql, new { linkId }, cancellationToken: ct));
            return 0;
        }, ct);
}
