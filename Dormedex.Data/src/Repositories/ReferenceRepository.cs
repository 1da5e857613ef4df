/*
 * Reads and edits the Sources, StatusCodes and GroupColors tables with Dapper, running every query
 * inside a DormedexDatabase ReadAsync or WriteAsync callback and passing the cancellation token to
 * each command. LoadAsync turns both code tables into one ReferenceData, ordered by code. The add
 * methods give each new row the next code after the current maximum. The delete methods first
 * check the row's NoDelete flag and whether any Relatives row still uses the code. Group colours
 * are written with an "&h00" prefix and read back through DormedexColor.TryParse into hex strings.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Dormedex.Core.Reference;

namespace Dormedex.Data.Repositories;

public sealed class ReferenceRepository : IReferenceRepository
{
    /// <summary>
    /// Every method goes through this database object; none keeps a connection of its own.
    /// </summary>
    private readonly DormedexDatabase _db;

    public ReferenceRepository(DormedexDatabase db) => _db = db;

    public Task<ReferenceData> LoadAsync(CancellationToken ct = default) => _db.ReadAsync(async conn =>
    {
        var sourceRows = await conn.QueryAsync(new CommandDefinition(
            "SELECT SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete FROM Sources ORDER BY SourceCode",
            cancellationToken: ct));
        // Each code is read as a long and narrowed to int. A null name becomes an empty string,
        // while ShortName and ColorMe stay nullable. The stored flag values go through
        // ProfileRepository.ToBool.
        var sources = sourceRows.Select(r => new DormedexSource(
            (int)(long)r.SourceCode, (string?)r.SourceName ?? "", (string?)r.ShortName,
            (string?)r.ColorMe, ProfileRepository.ToBool(r.DivideBasePairs),
            ProfileRepository.ToBool(r.HasSegmentData), ProfileRepository.ToBool(r.NoDelete))).ToList();

        var statusRows = await conn.QueryAsync(new CommandDefinition(
            "SELECT StatusCode, StatusName, isHidden, NoDelete FROM StatusCodes ORDER BY StatusCode",
            cancellationToken: ct));
        var statuses = statusRows.Select(r => new DormedexStatusCode(
            (int)(long)r.StatusCode, (string?)r.StatusName ?? "",
            ProfileRepository.ToBool(r.isHidden), ProfileRepository.ToBool(r.NoDelete))).ToList();

        return new ReferenceData(sources, statuses);
    }, ct);

    // -- Source / status table mutations.

    public Task<int> AddSourceAsync(string name, string? shortName, string? colorMe, bool hasSegmentData,
                                    CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        // MAX returns null on an empty table, so the first code is 0 + 1 = 1. With codes 1, 2 and
        // 5 present the next is 6, so gaps left by deletes are never reused.
        long next = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT MAX(SourceCode) FROM Sources", cancellationToken: ct)) ?? 0) + 1;
        // New sources start deletable (NoDelete 0) with DivideBasePairs set to 1. Neither value
        // can be chosen by the caller.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO Sources (SourceCode, SourceName, ShortName, ColorMe, NoDelete, DivideBasePairs, HasSegmentData)
VALUES (@next, @name, @shortName, @colorMe, 0, 1, @seg)",
            new { next, name, shortName, colorMe, seg = hasSegmentData ? 1 : 0 }, cancellationToken: ct));
        return (int)next;
    }, ct);

    public Task UpdateSourceAsync(int sourceCode, string name, string? shortName, bool hasSegmentData,
                                  CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        // Only the name, short name and segment flag change; ColorMe, DivideBasePairs and NoDelete
        // keep their stored values. An unknown code updates no rows and raises no error.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE Sources SET SourceName = @name, ShortName = @shortName, HasSegmentData = @seg
WHERE SourceCode = @sourceCode",
            new { sourceCode, name, shortName, seg = hasSegmentData ? 1 : 0 }, cancellationToken: ct));
        // The callback needs a result, but the method returns a plain Task, so callers never see
        // this 0.
        return 0;
    }, ct);

    public Task UpdateStatusAsync(int statusCode, string name, bool isHidden, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // NoDelete is left alone, so a protected status stays protected after a rename. An
            // unknown code matches no rows.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE StatusCodes SET StatusName = @name, isHidden = @hidden WHERE StatusCode = @statusCode",
                new { statusCode, name, hidden = isHidden ? 1 : 0 }, cancellationToken: ct));
            return 0;
        }, ct);

    public Task<bool> DeleteSourceAsync(int sourceCode, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        bool noDelete = ProfileRepository.ToBool(await conn.ExecuteScalarAsync<object?>(new CommandDefinition(
            "SELECT NoDelete FROM Sources WHERE SourceCode = @sourceCode", new { sourceCode }, cancellationToken: ct)));
        // Usage is counted through the Relatives.DataSource column.
        long usage = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM Relatives WHERE DataSource = @sourceCode", new { sourceCode }, cancellationToken: ct));
        // Protected entries and entries still referenced by any Relatives row are refused with false,
        // so a person never points at a removed source.
        if (noDelete || usage > 0) return false;
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Sources WHERE SourceCode = @sourceCode", new { sourceCode }, cancellationToken: ct));
        return true;
    }, ct);

    public Task<int> AddStatusAsync(string name, bool isHidden, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // This uses the same MAX + 1 scheme as sources, so an empty StatusCodes table also
            // starts at 1.
            long next = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT MAX(StatusCode) FROM StatusCodes", cancellationToken: ct)) ?? 0) + 1;
            // New statuses are always created deletable.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO StatusCodes (StatusCode, StatusName, NoDelete, isHidden)
VALUES (@next, @name, 0, @hidden)",
                new { next, name, hidden = isHidden ? 1 : 0 }, cancellationToken: ct));
            return (int)next;
        }, ct);

    public Task<bool> DeleteStatusAsync(int statusCode, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            bool noDelete = ProfileRepository.ToBool(await conn.ExecuteScalarAsync<object?>(new CommandDefinition(
                "SELECT NoDelete FROM StatusCodes WHERE StatusCode = @statusCode", new { statusCode },
                cancellationToken: ct)));
            // This check looks only at Relatives.Status; other tables are not consulted before the
            // delete.
            long usage = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM Relatives WHERE Status = @statusCode", new { statusCode }, cancellationToken: ct));
            // Refused when protected or still used as a Relatives status; true means the delete
            // statement ran.
            if (noDelete || usage > 0) return false;
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM StatusCodes WHERE StatusCode = @statusCode", new { statusCode }, cancellationToken: ct));
            return true;
        }, ct);

    // -- GroupColors.

    public Task<IReadOnlyDictionary<string, string>> GetGroupColorsAsync(CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var rows = await conn.QueryAsync(new CommandDefinition(
                "SELECT GroupName, ColorMe FROM GroupColors WHERE GroupName IS NOT NULL AND ColorMe IS NOT NULL",
                cancellationToken: ct));
            // Keys compare case-insensitively, so rows named "Family" and "family" share one
            // entry. The later row overwrites the earlier one through the indexer.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                string? name = (string?)r.GroupName;
                // A row whose colour text does not parse is dropped from the result rather than
                // failing the load.
                DormedexColor? c = DormedexColor.TryParse((string?)r.ColorMe);
                if (!string.IsNullOrEmpty(name) && c is { } col) dict[name] = col.ToHex();
            }
            return (IReadOnlyDictionary<string, string>)dict;
        }, ct);

    public Task SetGroupColorAsync(string groupName, string? hex, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        // A null colour clears the group's colour.
        if (hex is null)
            return await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM GroupColors WHERE GroupName = @groupName", new { groupName }, cancellationToken: ct));
        // For example, "#ff8800" becomes "&h00FF8800". TrimStart removes every leading '#', and
        // the digits are upper-cased.
        string stored = "&h00" + hex.TrimStart('#').ToUpperInvariant();
        // This lookup decides between update and insert, so a group keeps its existing row rather
        // than gaining a second one.
        long? existing = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT Id FROM GroupColors WHERE GroupName = @groupName LIMIT 1",
            new { groupName }, cancellationToken: ct));
        if (existing is not null)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE GroupColors SET ColorMe = @stored WHERE GroupName = @groupName",
                new { stored, groupName }, cancellationToken: ct));
        else
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO GroupColors (GroupName, ColorMe) VALUES (@groupName, @stored)",
                new { groupName, stored }, cancellationToken: ct));
        return 0;
    }, ct);
}
