/*
 * Adds, edits and deletes a relative's research notes and external links in a SQLite table pair,
 * running each statement through the database's WriteAsync wrapper with the caller's cancellation
 * token. Note timestamps come from the injected clock, and the two add methods return the new row
 * Id.
 */
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

/// <summary>Notes and external links against a person.</summary>
public sealed class NoteLinkWriteRepository : INoteLinkWriteRepository
{
    private readonly DormedexDatabase _db;
    private readonly IDormedexClock _clock;

    public NoteLinkWriteRepository(DormedexDatabase db, IDormedexClock clock) { _db = db; _clock = clock; }

    public Task<long> AddNoteAsync(long relativeId, string text, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // One stamp feeds both columns, so a new note starts with DateCreated equal to
            // DateUpdated.
            // last_insert_rowid() is per connection, so it must run in this batch on the inserting
            // connection to return the new Id.
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                INSERT INTO RelativeNotes (RelativeId, DateCreated, DateUpdated, ResearchNotes)
                VALUES (@relativeId, @stamp, @stamp, @text);
                SELECT last_insert_rowid();
                """, new { relativeId, stamp = _clock.Stamp(), text }, cancellationToken: ct));
        }, ct);

    /// <summary>
    /// Only ResearchNotes and DateUpdated change, so DateCreated keeps its first stamp. An unknown
    /// noteId matches no row and raises no error, because the affected-row count is discarded.
    /// </summary>
    public Task UpdateNoteAsync(long noteId, string text, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE RelativeNotes SET ResearchNotes = @text, DateUpdated = @stamp WHERE Id = @noteId",
                new { noteId, text, stamp = _clock.Stamp() }, cancellationToken: ct));
            // The lambda must return a value for WriteAsync, so 0 stands in and the outer Task
            // carries no result.
            return 0;
        }, ct);

    public Task DeleteNoteAsync(long noteId, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM RelativeNotes WHERE Id = @noteId", new { noteId }, cancellationToken: ct));
            return 0;
        }, ct);

    /// <summary>
    /// Links carry no timestamps, so the clock is not used. The Id is read in the same batch as the
    /// insert, as in AddNoteAsync.
    /// </summary>
    public Task<long> AddLinkAsync(long profileId, long relativeId, string url, string kind, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                INSERT INTO RelativeLinks (ProfileId, RelativeId, TheURL, TypeURL)
                VALUES (@profileId, @relativeId, @url, @kind);
                SELECT last_insert_rowid();
                """, new { profileId, relativeId, url, kind }, cancellationToken: ct)), ct);

    /// <summary>
    /// Deleting an Id that does not exist is a no-op here, since the row count is not checked.
    /// </summary>
    public Task DeleteLinkAsync(long linkId, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM RelativeLinks WHERE Id = @linkId", new { linkId }, cancellationToken: ct));
            return 0;
        }, ct);
}
