/*
 * Read-only queries that gather one relative's detail data: research notes,
 * most-recent-common-ancestor info, links, DNA segment matches and in-common-with matches. Each
 * method hands a lambda and the cancellation token to the shared database's ReadAsync, runs Dapper
 * queries on the connection it receives, and maps the dynamic rows into model records. Column
 * values are converted with casts or SqlConvert helpers. The injected database is the only state
 * the methods share.
 */
using System.Data;
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.Data.Repositories;

public sealed class PersonDetailRepository : IPersonDetailRepository
{
    /// <summary>
    /// Supplies the connection for every query through ReadAsync; the repository opens no
    /// connections itself.
    /// </summary>
    private readonly DormedexDatabase _db;

    public PersonDetailRepository(DormedexDatabase db) => _db = db;

    /// <summary>
    /// Returns notes newest first by DateCreated, and an empty list when the relative has none.
    /// </summary>
    public Task<IReadOnlyList<DormedexNote>> GetNotesAsync(long relativeId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<DormedexNote>>(async conn => (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT Id, DateCreated, DateUpdated, ResearchNotes
            FROM RelativeNotes WHERE RelativeId = @relativeId
            ORDER BY DateCreated DESC
            """, new { relativeId }, cancellationToken: ct)))
            .Select(r => new DormedexNote((long)r.Id, (string?)r.DateCreated, (string?)r.DateUpdated, (string?)r.ResearchNotes))
            .ToList(), ct);

    /// <summary>
    /// Always returns a RelativeMrca, even when no ProfileToRelative row exists; then the note and
    /// family group are null but the group list is still filled.
    /// </summary>
    public Task<RelativeMrca?> GetMrcaAsync(long profileId, long relativeId, CancellationToken ct = default) =>
        _db.ReadAsync<RelativeMrca?>(async conn =>
        {
            // Both queries run on the same connection, one after the other, inside one ReadAsync
            // call.
            var info = await conn.QueryFirstOrDefaultAsync(new CommandDefinition(
                "SELECT MRCANote, FamilyGroup FROM ProfileToRelative WHERE ProfileId = @profileId AND RelativeId = @relativeId",
                new { profileId, relativeId }, cancellationToken: ct));
            // Keeps only distinct group names that contain a hyphen and mention neither Unknown
            // nor Private, sorted by name. For example, "Smith-Jones" stays, while "Smith" and
            // "Unknown-Lee" are dropped.
            var groups = (await conn.QueryAsync<string>(new CommandDefinition(
                """
                SELECT DISTINCT GroupName FROM Ahnentafels
                WHERE RelativeId = @relativeId AND GroupName LIKE '%-%'
                  AND GroupName NOT LIKE '%Unknown%' AND GroupName NOT LIKE '%Private%'
                ORDER BY GroupName
                """, new { relativeId }, cancellationToken: ct))).ToList();
            return new RelativeMrca((string?)info?.MRCANote, (string?)info?.FamilyGroup, groups);
        }, ct);

    /// <summary>
    /// Links come back in ascending Id order; DataSource may be null.
    /// </summary>
    public Task<IReadOnlyList<DormedexLink>> GetLinksAsync(long relativeId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<DormedexLink>>(async conn => (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT Id, DataSource, TheURL, TypeURL
            FROM RelativeLinks WHERE RelativeId = @relativeId
            ORDER BY Id
            """, new { relativeId }, cancellationToken: ct)))
            .Select(r => new DormedexLink((long)r.Id, SqlConvert.NullableInt(r.DataSource), (string?)r.TheURL, (string?)r.TypeURL))
            .ToList(), ct);

    /// <summary>
    /// A Matches pair can store the relative in either column, so the CASE returns the other side.
    /// For relativeId 12, a row (7, 12) yields OtherId 7. Rows are sorted by chromosome, then start
    /// point. Chr and the positions are required values, while cMs, SNPs and MatchSource may be
    /// null.
    /// </summary>
    public Task<IReadOnlyList<DormedexSegment>> GetSegmentsAsync(long relativeId, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<DormedexSegment>>(async conn => (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT CASE WHEN RelativeId1 = @relativeId THEN RelativeId2 ELSE RelativeId1 END AS OtherId,
                   MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs
            FROM Matches
            WHERE RelativeId1 = @relativeId OR RelativeId2 = @relativeId
            ORDER BY Chr, StartPoint
            """, new { relativeId }, cancellationToken: ct)))
            .Select(r => new DormedexSegment((long)r.OtherId, SqlConvert.NullableInt(r.MatchSource), SqlConvert.Int(r.Chr),
                SqlConvert.Double(r.StartPoint), SqlConvert.Double(r.EndPoint), SqlConvert.NullableDouble(r.cMs),
                SqlConvert.NullableLong(r.SNPs)))
            .ToList(), ct);

    /// <summary>
    /// ICWs pairs are unordered like Matches, so the join resolves the other person from whichever
    /// column isn't relativeId. The inner join drops pairs whose other person has no Relatives row, so
    /// fewer than limit rows can come back. Rows with null cMs sort last in SQLite's descending
    /// order.
    /// </summary>
    public Task<IReadOnlyList<DormedexIcwRow>> GetIcwAsync(long relativeId, int limit, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<DormedexIcwRow>>(async conn => (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT other.Id AS OtherId, other.RelativeName AS OtherName,
                   i.MatchSource, i.cMs, i.NumSegments
            FROM ICWs i
            JOIN Relatives other ON other.Id =
                CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END
            WHERE i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId
            ORDER BY i.cMs DESC
            LIMIT @limit
            """, new { relativeId, limit }, cancellationToken: ct)))
            .Select(r => new DormedexIcwRow((long)r.OtherId, (string?)r.OtherName, SqlConvert.NullableInt(r.MatchSource),
                SqlConvert.NullableDouble(r.cMs), SqlConvert.NullableLong(r.NumSegments)))
            .ToList(), ct);
}
