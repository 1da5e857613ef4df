/*
 * Reads, saves and deletes CSV import templates held as rows of the Templates table, using Dapper
 * inside DormedexDatabase's read and write callbacks. Listing skips incomplete rows and fills
 * nulls with defaults. Saving updates by Id when it is positive, otherwise inserts a new row and
 * returns its id.
 */
using Dapper;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

/// <summary>CRUD for the external CSV sources in the shared Templates table.</summary>
public sealed class CsvTemplateRepository : ICsvTemplateRepository
{
    private readonly DormedexDatabase _db;
    public CsvTemplateRepository(DormedexDatabase db) { _db = db; }

    /// <summary>
    /// Rows with a null or empty Description or InputColumns are not returned. A null DatabaseTable
    /// becomes "Relatives", and any nonzero HasHeaderRow reads as true.
    /// </summary>
    public Task<IReadOnlyList<CsvTemplateDto>> GetAllAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<CsvTemplateDto>>(async conn => (await conn.QueryAsync(new CommandDefinition(
            @"SELECT Id, Description, DatabaseTable, InputColumns, HasHeaderRow, Provider
FROM Templates
WHERE Description IS NOT NULL AND Description <> ''
  AND InputColumns IS NOT NULL AND InputColumns <> ''
ORDER BY Description", cancellationToken: ct))).Select(r => new CsvTemplateDto(
                (long)r.Id, (string?)r.Description ?? "",
                (string?)r.DatabaseTable ?? "Relatives", SqlConvert.Long(r.HasHeaderRow) != 0,
                (string?)r.InputColumns ?? "", (string?)r.Provider ?? "")).ToList(),
            ct);

    /// <summary>
    /// DTO names differ from the columns: Vendor is written to Provider, Name to Description, and
    /// Kind to DatabaseTable.
    /// </summary>
    public Task<long> SaveAsync(CsvTemplateDto t, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            // The flag is stored as the integer 1 or 0.
            var hdr = t.HasHeaderRow ? 1 : 0;
            if (t.Id > 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Templates SET Provider = @Vendor, Description = @Name, DatabaseTable = @Kind,
    InputColumns = @InputColumns, HasHeaderRow = @hdr, InputType = '.csv'
WHERE Id = @Id",
                    new { t.Id, t.Vendor, t.Name, t.Kind, t.InputColumns, hdr }, cancellationToken: ct));
                // The given Id is returned even when no row matched it.
                return t.Id;
            }

            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO Templates
    (Provider, DataSource, Description, DatabaseTable, InputColumns,
     Instructions, InputType, ProfileLocation, HasHeaderRow, RecordImport)
VALUES (@Vendor, '', @Name, @Kind, @InputColumns, '', '.csv', 'Not Applicable', @hdr, 0)",
                new { t.Vendor, t.Name, t.Kind, t.InputColumns, hdr }, cancellationToken: ct));
            // last_insert_rowid() reports the last insert on this connection, so it must run on
            // the same conn right after the INSERT.
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT last_insert_rowid()", cancellationToken: ct));
        }, ct);

    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        _db.WriteAsync(async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition("DELETE FROM Templates WHERE Id = @id", new { id }, cancellationToken: ct));
            // WriteAsync's callback must return a value, so 0 is returned and then dropped by the
            // plain Task.
            return 0;
        }, ct);
}
