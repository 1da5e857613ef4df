/*
 * Stores per-profile working documents and shared narrative templates in SQLite through Dapper,
 * with each query run inside a callback handed to DormedexDatabase's ReadAsync or WriteAsync.
 * Working documents are keyed by profile and group name, and templates are Narratives rows whose
 * ProfileId is -1. Both save methods look up an existing row first, then either update its content
 * or insert a new row. Deletion removes a working document and its DocumentPointers rows in one
 * transaction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed class DocumentationRepository : IDocumentationRepository
{
    private readonly DormedexDatabase database;

    public DocumentationRepository(DormedexDatabase db) { database = db; }

    // ── WorkingDocument ───────────────────────────────────────────────────

    public Task<WorkingDoc?> GetForGroupAsync(long profileId, string groupName,
        CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            const string sql = """
                SELECT Id, Seq, AncestorName, WorkingDocument, GroupName FROM WorkingDocuments
                WHERE ProfileId = @profileId AND GroupName = @groupName LIMIT 1
                """;
            var row = await conn.QueryFirstOrDefaultAsync(new CommandDefinition(sql,
                new { profileId, groupName }, cancellationToken: ct));
            // A null Seq becomes 0 and a null WorkingDocument becomes an empty string, so Content
            // is never null. A missing row yields null rather than an empty document.
            return row is null ? null : new WorkingDoc(
                Id: (long)row.Id, Seq: (long)(row.Seq ?? 0L),
                AncestorName: (string)row.AncestorName,
                Content:      (string)(row.WorkingDocument ?? ""),
                GroupName:    (string)row.GroupName);
        }, ct);

    public Task<long> SaveForGroupAsync(long profileId, string groupName, string content,
        CancellationToken ct = default) =>
        database.WriteAsync(async conn =>
        {
            const string chk = """
                SELECT Id FROM WorkingDocuments WHERE ProfileId = @profileId AND GroupName = @groupName LIMIT 1
                """;
            // The nullable scalar is null when no row matches, which sends control to the insert
            // branch below.
            var id = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(chk, new { profileId, groupName }, cancellationToken: ct));

            if (id.HasValue)
            {
                // Only the content changes; Seq, AncestorName and ColumnAlignments keep their
                // stored values.
                const string upd = "UPDATE WorkingDocuments SET WorkingDocument = @content WHERE Id = @id";
                await conn.ExecuteAsync(new CommandDefinition(upd, new { content, id = id.Value }, cancellationToken: ct));
                return id.Value;
            }
            // A new row starts with Seq 0 and an empty ColumnAlignments, and reuses the group name
            // as its AncestorName. A later GetForGroupAsync for the same profile and group then
            // finds this row.
            const string ins = """
                INSERT INTO WorkingDocuments (ProfileId, Seq, AncestorName, WorkingDocument, ColumnAlignments, GroupName)
                VALUES (@profileId, 0, @groupName, @content, '', @groupName)
                """;
            await conn.ExecuteAsync(new CommandDefinition(ins, new { profileId, groupName, content }, cancellationToken: ct));
            // last_insert_rowid reports the last insert on this connection, so it must run on the
            // same conn directly after the insert to return the new row's Id.
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_insert_rowid()", cancellationToken: ct));
        }, ct);

    // ── Narrative templates ───────────────────────────────────────────────

    public Task<IReadOnlyList<NarrativeTemplate>> GetTemplatesAsync(CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            // ProfileId -1 marks templates shared across profiles, and the results are sorted by
            // template name.
            const string sql = "SELECT Id, GroupName, Narrative FROM Narratives WHERE ProfileId = -1 ORDER BY GroupName";
            var rows = await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct));
            // Null GroupName or Narrative values become empty strings.
            return rows.Select(r => new NarrativeTemplate(
                (long)r.Id, (string)(r.GroupName ?? ""), (string)(r.Narrative ?? "")))
                .ToList() as IReadOnlyList<NarrativeTemplate>;
        }, ct);

    public Task SaveTemplateAsync(string name, string content, CancellationToken ct = default) =>
        database.WriteAsync(async conn =>
        {
            const string upd = "UPDATE Narratives SET Narrative = @content WHERE Id = @id";
            const string ins = "INSERT INTO Narratives (ProfileId, GroupName, Narrative, ColumnAlignments) VALUES (-1, @name, @content, '')";
            const string chk = "SELECT Id FROM Narratives WHERE ProfileId = -1 AND GroupName = @name LIMIT 1";
            // The name lookup is limited to template rows, so saving an existing name overwrites
            // its Narrative instead of adding a second row.
            var id = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(chk, new { name }, cancellationToken: ct));
            if (id.HasValue) await conn.ExecuteAsync(new CommandDefinition(upd, new { content, id = id.Value }, cancellationToken: ct));
            else             await conn.ExecuteAsync(new CommandDefinition(ins, new { name, content }, cancellationToken: ct));
            // The 0 only gives the callback a result; callers receive a plain Task.
            return 0;
        }, ct);

    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        database.WriteAsync(async conn =>
        {
            // Both deletes run under this transaction. If either throws before CommitAsync,
            // disposing the uncommitted transaction rolls both back, so the document and its
            // pointers are removed together or not at all.
            await using var tx = await conn.BeginTransactionAsync(ct);
            await conn.ExecuteAsync(new CommandDefinition("DELETE FROM WorkingDocuments WHERE Id = @id", new { id }, tx, cancellationToken: ct));
            // Pointer rows refer to the deleted document through WorkingKey, which holds its Id.
            await conn.ExecuteAsync(new CommandDefinition("DELETE FROM DocumentPointers WHERE WorkingKey = @id", new { id }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return 0;
        }, ct);
}
