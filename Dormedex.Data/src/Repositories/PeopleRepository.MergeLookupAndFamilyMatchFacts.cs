using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    /// <summary>
    /// Finds the merge record whose snapshot holds the match key row (key).
    /// Walks newest-first: a record that was merged, undone, then re-merged
    /// has several merge records. Returns null when no merge record carries
    /// this row.
    /// </summary>
    public async Task<long?> FindMergeIdForKeyAsync(
        long keyId, CancellationToken ct = default)
    {
        await using var conn = await db.CreateOpenConnectionAsync(ct);
        const string sql = """
            SELECT m.Id, m.MergedSnapshot AS Snapshot
            FROM MergeProvenance m JOIN MatchKeys k ON k.RelativeId = m.SurvivorPersonId
            WHERE k.Id = @keyId AND coalesce(m.IsUndone, 0) = 0
            ORDER BY m.Id DESC
            """;

        // IsUndone is null on records written before the undo flag existed;
        // those were never undone, so treat null as not-undone.
        foreach (var (mergeId, snapshot) in await conn.QueryAsync<(long, string)>(
            new CommandDefinition(sql, new { keyId }, cancellationToken: ct))
                .ConfigureAwait(false))
        {
            // An empty or null snapshot is skipped rather than parsed, since parsing it would
            // throw.
            if (string.IsNullOrEmpty(snapshot))
                continue;
            // Parsed per iteration: JsonElement borrows the document, so it
            // cannot outlive the using block.
            using var doc = JsonDocument.Parse(snapshot);
            // A snapshot without a children.MatchKeys array cannot hold the row, so the walk moves
            // on to older records instead of stopping.
            if (!doc.RootElement.TryGetProperty("children", out var children) ||
                !children.TryGetProperty("MatchKeys", out var rows) ||
                rows.ValueKind != JsonValueKind.Array)
                continue;
            // Scope by the key id so other deletions in the same transaction
            // cannot be taken for this row.
            if (rows.EnumerateArray().Any(r =>
                    r.TryGetProperty("Id", out var v) && v.GetInt64() == keyId))
                return mergeId;
        }

        // Also reached when merge records exist but none of their snapshots lists this key id.
        return null;
    }

    private async Task<MatchFacts> LoadMatchFactsForPersonAsync(string personGuid, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(personGuid))
            return new MatchFacts();

        await using var conn = await db.CreateOpenConnectionAsync(ct);
        // Only the newest key (highest Id) with Kit = 2 is used, so older keys for the same person
        // are ignored.
        var keyId = await conn.QueryFirstOrDefaultAsync<long?>(new CommandDefinition(
            """
            SELECT k.Id
            FROM MatchKeys k
            JOIN FamilyMatches f ON f.Id = k.FamilyLineMatchId
            WHERE k.RelativeId = @personGuid AND f.Kit = 2
            ORDER BY k.Id DESC
            LIMIT 1
            """,
            new { personGuid },
            cancellationToken: ct)).ConfigureAwait(false);

        // With no matching key the caller gets empty facts, never null.
        if (keyId == null)
            return new MatchFacts();

        IEnumerable<dynamic> rows = await conn.QueryAsync(new CommandDefinition(
            MatchFactColumns + """
            WHERE k.Id = @keyId
            """,
            new { keyId },
            cancellationToken: ct)).ConfigureAwait(false);

        // A null Name becomes an empty string. The other text fields use "as string", so a
        // non-string value comes through as null instead of throwing.
        var list = rows.Select(r => new KitMatchFact((string)r.Name ?? "", SqlConvert.Double(r.DNAShared))
        {
            Segments       = SqlConvert.Int(r.Segments),
            LargestSegment = SqlConvert.Double(r.LargestSegment),
            Relationship   = r.Relationship as string,
            Side           = r.Side as string,
            Group          = r.FamilyGroup as string,
            Note           = r.MRCANote as string
        }).ToList();

        var facts = new MatchFacts();
        facts.MatchKeys.AddRange(list);
        return facts;
    }
}
