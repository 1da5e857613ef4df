using Dapper;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Implements <see cref="ICsvTemplateRepository"/>.
/// </summary>
public sealed class CsvTemplateRepository : ICsvTemplateRepository
{
    private readonly DormedexDatabase _db;

    public CsvTemplateRepository(DormedexDatabase db)
    {
        _db = db;
    }

    public Task<IReadOnlyList<CsvTemplateDto>> GetAllAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<CsvTemplateDto>>(async conn =>
        {
            // Rows with a null or empty Description or InputColumns are skipped, so a saved
            // template without a name or columns never appears in this list.
            const string sql = """
                SELECT Id, Description, DatabaseTable, InputColumns, HasHeaderRow, Provider
                FROM Templates
                WHERE Description IS NOT NULL AND Description <> ''
                  AND InputColumns IS NOT NULL AND InputColumns <> ''
                ORDER BY Description
                """;
            var rows = await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct));
            // Null columns are mapped to defaults: an empty name and columns, and the kind
            // "Relatives".
            return rows.Select(r => new CsvTemplateDto(
                    Id: (long)r.Id,
                    Name: (string?)r.Description ?? "",
                    Kind: (string?)r.DatabaseTable ?? "Relatives",
                    HasHeaderRow: SqlConvert.Long(r.HasHeaderRow) != 0,
                    InputColumns: (string?)r.InputColumns ?? "",
                    Vendor: (string?)r.Provider))
                .ToList();
        }, ct);

    public Task<long> SaveAsync(CsvTemplateDto t, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // HasHeaderRow is stored as 0 or 1, and on reading any nonzero value counts as true.
            var hdr = t.HasHeaderRow ? 1 : 0;
            // An Id of zero or less means a new row; any positive Id updates that row, and if no
            // row has that Id nothing is written yet the Id is still returned.
            if (t.Id > 0)
            {
                const string upd = """
                    UPDATE Templates SET Provider = @Vendor, Description = @Name, DatabaseTable = @Kind,
                        InputColumns = @InputColumns, HasHeaderRow = @hdr, InputType = '.csv'
                    WHERE Id = @Id
                    """;
                await conn.ExecuteAsync(new CommandDefinition(upd, new
                {
                    t.Id,
                    t.Vendor,
                    t.Name,
                    t.Kind,
                    t.InputColumns,
                    hdr
                }, cancellationToken: ct));
                return t.Id;
            }
            const string ins = """
                INSERT INTO Templates
                    (Provider, DataSource, Description, DatabaseTable, InputColumns,
                     Instructions, InputType, ProfileLocation, HasHeaderRow, RecordImport)
                VALUES (@Vendor, '', @Name, @Kind, @InputColumns, '', '.csv', 'Not Applicable', @hdr, 0)
                """;
            await conn.ExecuteAsync(new CommandDefinition(ins, new
            {
                t.Vendor,
                t.Name,
                t.Kind,
                t.InputColumns,
                hdr
            }, cancellationToken: ct));
            // last_insert_rowid() is per connection, so this must run on the same connection right
            // after the INSERT; a write on this connection in between would change the id
            // returned.
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT last_insert_rowid()", cancellationToken: ct));
        }, ct);

    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            const string sql = "DELETE FROM Templates WHERE Id = @id";
            await conn.ExecuteAsync(new CommandDefinition(sql, new { id }, cancellationToken: ct));
            // The returned value is ignored; it only fills the result WriteAsync expects.
            return 0;
        }, ct);
}
