using Dapper;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Dormedex.Core.Reference;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed class ReferenceRepository : IReferenceRepository
{
    private DormedexDatabase _db;

    public ReferenceRepository(DormedexDatabase db)
    {
        _db = db;
    }

    public Task<ReferenceData> LoadAsync(CancellationToken ct = default) => _db.ReadAsync(async conn =>
    {
        string sql = "SELECT SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete FROM Sources ORDER BY SourceCode";
        CommandDefinition cmd = new CommandDefinition(sql, null, null, null, null, CommandFlags.Buffered, ct);
        // SQLite returns integers as long, so codes are unboxed as long before narrowing to int. A
        // null SourceName becomes "".
        List<DormedexSource> sources = (await SqlMapper.QueryAsync(conn, cmd)).Select((object r) => new DormedexSource((int)(long)((dynamic)r).SourceCode, (string)((dynamic)r).SourceName ?? "", (string)((dynamic)r).ShortName, (string)((dynamic)r).ColorMe, ProfileRepository.ToBool(((dynamic)r).DivideBasePairs), ProfileRepository.ToBool(((dynamic)r).HasSegmentData), ProfileRepository.ToBool(((dynamic)r).NoDelete))).ToList();
        string sql2 = "SELECT StatusCode, StatusName, isHidden, NoDelete FROM StatusCodes ORDER BY StatusCode";
        CommandDefinition cmd2 = new CommandDefinition(sql2, null, null, null, null, CommandFlags.Buffered, ct);
        // A null StatusName becomes "", and flags go through the same ToBool conversion used for
        // sources.
        List<DormedexStatusCode> statuses = (await SqlMapper.QueryAsync(conn, cmd2)).Select((object r) => new DormedexStatusCode((int)(long)((dynamic)r).StatusCode, (string)((dynamic)r).StatusName ?? "", ProfileRepository.ToBool(((dynamic)r).isHidden), ProfileRepository.ToBool(((dynamic)r).NoDelete))).ToList();
        return new ReferenceData(sources, statuses);
    }, ct);

    public Task<int> AddSourceAsync(string name, string shortName, string colorMe, bool hasSegmentData, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        string sql = "SELECT MAX(SourceCode) FROM Sources";
        CommandDefinition cmd = new CommandDefinition(sql, null, null, null, null, CommandFlags.Buffered, ct);
        // The next code is one above the current maximum, so an empty table starts at 1. Codes 1,
        // 2 and 5 give 6. Gaps left by deleted rows are not refilled, but deleting the highest
        // code lets that code be handed out again.
        long next = ((await SqlMapper.ExecuteScalarAsync<long?>(conn, cmd)) ?? 0) + 1;
        // New sources are always created deletable (NoDelete 0) with DivideBasePairs set to 1. The
        // caller cannot choose either value.
        string sql2 = "INSERT INTO Sources (SourceCode, SourceName, ShortName, ColorMe, NoDelete, DivideBasePairs, HasSegmentData)\nVALUES (@next, @name, @shortName, @colorMe, 0, 1, @seg)";
        CommandDefinition cmd2 = new CommandDefinition(sql2, new
        {
            next = next,
            name = name,
            shortName = shortName,
            colorMe = colorMe,
            seg = (hasSegmentData ? 1 : 0)
        }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd2);
        // The code is read as a long and narrowed to int for callers.
        return (int)next;
    }, ct);

    public Task UpdateSourceAsync(int sourceCode, string name, string shortName, bool hasSegmentData, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        // ColorMe and DivideBasePairs are not changed here. An unknown code updates no rows and
        // raises no error.
        string sql = "UPDATE Sources SET SourceName = @name, ShortName = @shortName, HasSegmentData = @seg\nWHERE SourceCode = @sourceCode";
        CommandDefinition cmd = new CommandDefinition(sql, new
        {
            name = name,
            shortName = shortName,
            seg = (hasSegmentData ? 1 : 0),
            sourceCode = sourceCode
        }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd);
        return 0;
    }, ct);

    public Task UpdateStatusAsync(int statusCode, string name, bool isHidden, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        string sql = "UPDATE StatusCodes SET StatusName = @name, isHidden = @hidden WHERE StatusCode = @statusCode";
        CommandDefinition cmd = new CommandDefinition(sql, new
        {
            name = name,
            hidden = (isHidden ? 1 : 0),
            statusCode = statusCode
        }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd);
        return 0;
    }, ct);

    public Task<bool> DeleteSourceAsync(int sourceCode, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        string sql = "SELECT NoDelete FROM Sources WHERE SourceCode = @sourceCode";
        CommandDefinition cmd = new CommandDefinition(sql, new { sourceCode = sourceCode }, null, null, null, CommandFlags.Buffered, ct);
        object val = await SqlMapper.ExecuteScalarAsync<object>(conn, cmd);
        bool noDelete = ProfileRepository.ToBool(val);
        // Usage counts only Person.DataSource. References from other tables are not checked here.
        string sql2 = "SELECT COUNT(*) FROM Person WHERE DataSource = @sourceCode";
        CommandDefinition cmd2 = new CommandDefinition(sql2, new { sourceCode = sourceCode }, null, null, null, CommandFlags.Buffered, ct);
        long refs = await SqlMapper.ExecuteScalarAsync<long>(conn, cmd2);
        // A row is removed only when it is not flagged NoDelete and no Person row points at it.
        // Otherwise nothing is deleted and false is returned.
        if (noDelete || refs > 0)
        {
            return false;
        }
        string sql3 = "DELETE FROM Sources WHERE SourceCode = @sourceCode";
        CommandDefinition cmd3 = new CommandDefinition(sql3, new { sourceCode = sourceCode }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd3);
        return true;
    }, ct);

    public Task<int> AddStatusAsync(string name, bool isHidden, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        string sql = "SELECT MAX(StatusCode) FROM StatusCodes";
        CommandDefinition cmd = new CommandDefinition(sql, null, null, null, null, CommandFlags.Buffered, ct);
        long next = ((await SqlMapper.ExecuteScalarAsync<long?>(conn, cmd)) ?? 0) + 1;
        // New statuses are always created deletable (NoDelete 0).
        string sql2 = "INSERT INTO StatusCodes (StatusCode, StatusName, NoDelete, isHidden)\nVALUES (@next, @name, 0, @hidden)";
        CommandDefinition cmd2 = new CommandDefinition(sql2, new
        {
            next = next,
            name = name,
            hidden = (isHidden ? 1 : 0)
        }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd2);
        return (int)next;
    }, ct);

    public Task<bool> DeleteStatusAsync(int statusCode, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        string sql = "SELECT NoDelete FROM StatusCodes WHERE StatusCode = @statusCode";
        CommandDefinition cmd = new CommandDefinition(sql, new { statusCode = statusCode }, null, null, null, CommandFlags.Buffered, ct);
        object val = await SqlMapper.ExecuteScalarAsync<object>(conn, cmd);
        bool noDelete = ProfileRepository.ToBool(val);
        // Usage counts only Person.Status. References from other tables are not checked here.
        string sql2 = "SELECT COUNT(*) FROM Person WHERE Status = @statusCode";
        CommandDefinition cmd2 = new CommandDefinition(sql2, new { statusCode = statusCode }, null, null, null, CommandFlags.Buffered, ct);
        long refs = await SqlMapper.ExecuteScalarAsync<long>(conn, cmd2);
        if (noDelete || refs > 0)
        {
            return false;
        }
        string sql3 = "DELETE FROM StatusCodes WHERE StatusCode = @statusCode";
        CommandDefinition cmd3 = new CommandDefinition(sql3, new { statusCode = statusCode }, null, null, null, CommandFlags.Buffered, ct);
        await SqlMapper.ExecuteAsync(conn, cmd3);
        return true;
    }, ct);

    public Task<IReadOnlyDictionary<string, string>> GetGroupColorsAsync(CancellationToken ct = default) => _db.ReadAsync<IReadOnlyDictionary<string, string>>(async conn =>
    {
        string sql = "SELECT GroupName, ColorMe FROM GroupColors WHERE GroupName IS NOT NULL AND ColorMe IS NOT NULL";
        CommandDefinition cmd = new CommandDefinition(sql, null, null, null, null, CommandFlags.Buffered, ct);
        IEnumerable<dynamic> rows = await SqlMapper.QueryAsync(conn, cmd);
        // Group names are matched without regard to case. If two rows differ only in case, the
        // later row read overwrites the earlier one.
        Dictionary<string, string> res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (dynamic row in rows)
        {
            string groupName = (string)row.GroupName;
            DormedexColor? gc = DormedexColor.TryParse((string)row.ColorMe);
            // Rows with an empty name or a colour that DormedexColor cannot parse are left out rather
            // than failing the whole load.
            if (!string.IsNullOrEmpty(groupName) && gc.HasValue)
            {
                res[groupName] = gc.GetValueOrDefault().ToHex();
            }
        }
        return res;
    }, ct);

    public Task SetGroupColorAsync(string groupName, string hex, CancellationToken ct = default) => _db.WriteAsync(async conn =>
    {
        // Colours are stored as "&h00" plus the upper-cased hex with any leading '#' removed. For
        // example, "#1a2b3c" becomes "&h001A2B3C".
        string stored = "&h00" + hex.TrimStart('#').ToUpperInvariant();
        string sql = "SELECT Id FROM GroupColors WHERE GroupName = @groupName LIMIT 1";
        CommandDefinition cmd = new CommandDefinition(sql, new { groupName = groupName }, null, null, null, CommandFlags.Buffered, ct);
        long? exists = await SqlMapper.ExecuteScalarAsync<long?>(conn, cmd);
        // An existing name is updated in place, which changes every row carrying that name.
        // Otherwise one new row is inserted.
        if (exists.HasValue)
        {
            string sql2 = "UPDATE GroupColors SET ColorMe = @stored WHERE GroupName = @groupName";
            CommandDefinition cmd2 = new CommandDefinition(sql2, new
            {
                stored = stored,
                groupName = groupName
            }, null, null, null, CommandFlags.Buffered, ct);
            await SqlMapper.ExecuteAsync(conn, cmd2);
        }
        else
        {
            string sql3 = "INSERT INTO GroupColors (GroupName, ColorMe) VALUES (@groupName, @stored)";
            CommandDefinition cmd3 = new CommandDefinition(sql3, new
            {
                groupName = groupName,
                stored = stored
            }, null, null, null, CommandFlags.Buffered, ct);
            await SqlMapper.ExecuteAsync(conn, cmd3);
        }
        return 0;
    }, ct);
}
