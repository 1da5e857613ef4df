using Dapper;
using Dormedex.Core;
using Dormedex.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

// Persistence for the operator's standing tree judgements:
//   - SAME per-record: the operator says pedigree people named differently are the same
//     person, so a saved tree reloads under one merged node. An alias→canonical mapping.
//   - DISTINCT per-record: the operator says two people sharing a merged node are genuinely
//     different, so the node is split along the still-connected components. A symmetric
//     pair, stored once in canonical (lo, hi) order.
//
// Both key on an empirical no-parent-location signature (WebsitePerson.MergeKey), the only
// stable identifier the trees provide. Each judgement also stores its display form at decision
// time purely for the read-only management list — the display never drives the merge.
public sealed class TreeDecisionRepository
{
    private readonly DormedexDatabase db;
    private readonly IDormedexClock clock;

    /// <summary>
    /// Written into every SAME, DISTINCT and identity row. Surname variant rows don't carry it.
    /// </summary>
    public const int KeyVersion = 1;
    public const string ProviderWikiTree = "wikitree";
    /// <summary>
    /// Both judgements share DGC_TreeNodeDecision. Every query here filters on one of these Kind
    /// values, so SAME and DISTINCT rows never mix.
    /// </summary>
    private const string Same = "same";
    private const string Distinct = "distinct";

    public TreeDecisionRepository(DormedexDatabase db, IDormedexClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    // ---- SAME ---------------------------------------------------------------------------

    public Task<List<SameNodeDecision>> GetSameAsync(CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            const string sql = @"SELECT KeyA, KeyB, DisplayA, DisplayB, DateCreated FROM DGC_TreeNodeDecision WHERE Kind = @Same ORDER BY Id";
            var rows = await conn.QueryAsync<(string KeyA, string KeyB, string DisplayA, string DisplayB, string DateCreated)>(new CommandDefinition(sql, new { Same }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(r => new SameNodeDecision(r.KeyA, r.KeyB, r.DisplayA, r.DisplayB, r.DateCreated)).ToList();
        }, ct);

    // Record/replace the canonical choice for an alias: supersede any prior mapping of this
    // alias, then write the new one. The pair is directional — alias→canonical.
    public Task SetSameAsync(string aliasKey, string canonicalKey, string aliasDisplay, string canonicalDisplay,
        CancellationToken ct = default)
    {
        // A self-pair, or either side without a key (an unreduced row), carries nothing to merge on.
        if (string.IsNullOrEmpty(aliasKey) || string.IsNullOrEmpty(canonicalKey) ||
            string.Equals(aliasKey, canonicalKey, StringComparison.Ordinal))
            return Task.CompletedTask;
        // The DELETE and INSERT go in one batch inside the same write transaction. This keeps at
        // most one mapping per alias, and re-setting an alias also replaces its DateCreated with
        // the current stamp.
        return db.WriteInTransactionAsync(async (conn, _) =>
        {
            const string sql = @"DELETE FROM DGC_TreeNodeDecision WHERE Kind = @Same AND KeyA = @aliasKey;
INSERT INTO DGC_TreeNodeDecision (Kind, KeyA, KeyB, DisplayA, DisplayB, KeyVersion, DateCreated)
VALUES (@Same, @aliasKey, @canonicalKey, @aliasDisplay, @canonicalDisplay, @KeyVersion, @now);";
            await conn.ExecuteAsync(new CommandDefinition(sql,
                new { Same, aliasKey, canonicalKey, aliasDisplay, canonicalDisplay, KeyVersion, now = clock.Stamp() }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, ct: ct);
    }

    // Dissolve the merge for one tree: the operator no longer judges the alias the same person as
    // the canonical, whose profiles split apart again. Deletes the directional alias→canonical pair.
    public Task<int> DeleteSameByAliasAsync(string aliasKey, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // SetSameAsync keeps one row per alias, so this normally returns 0 or 1.
            const string sql = "DELETE FROM DGC_TreeNodeDecision WHERE Kind = @Same AND KeyA = @aliasKey";
            return await conn.ExecuteAsync(new CommandDefinition(sql, new { Same, aliasKey }, cancellationToken: ct)).ConfigureAwait(false);
        }, ct: ct);

    // Reverse keying: remove every same-pair that resolves TO this canonical key, so all its
    // trees stop being merged into it (each reverts to its own profile).
    public Task<int> DeleteSameByCanonicalAsync(string canonicalKey, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // Unlike the alias delete, this can remove many rows: every alias that pointed at this
            // canonical key.
            const string sql = "DELETE FROM DGC_TreeNodeDecision WHERE Kind = @Same AND KeyB = @canonicalKey";
            return await conn.ExecuteAsync(new CommandDefinition(sql, new { Same, canonicalKey }, cancellationToken: ct)).ConfigureAwait(false);
        }, ct: ct);

    // ---- DISTINCT -----------------------------------------------------------------------

    // Normalised order-independent pair (lo, hi), matching the table's CHECK(KeyA < KeyB).
    public static (string Lo, string Hi) Ordered(string keyA, string keyB)
        => string.CompareOrdinal(keyA, keyB) <= 0 ? (keyA, keyB) : (keyB, keyA);

    public Task<List<(string KeyA, string KeyB)>> GetDistinctAsync(CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            const string sql = "SELECT KeyA, KeyB FROM DGC_TreeNodeDecision WHERE Kind = @Distinct ORDER BY Id";
            var rows = await conn.QueryAsync<(string KeyA, string KeyB)>(new CommandDefinition(sql, new { Distinct }, cancellationToken: ct)).ConfigureAwait(false);
            // Re-ordering on read and mapping null to "" means callers always get (lo, hi) pairs
            // of non-null strings.
            return rows.Select(r => Ordered(r.KeyA ?? "", r.KeyB ?? "")).ToList();
        }, ct);

    /// <summary>
    /// Only the keys are stored for a DISTINCT pair; the display columns are left unwritten.
    /// </summary>
    public Task SetDistinctAsync(string keyA, string keyB, CancellationToken ct = default)
    {
        // As with SAME, a self-pair or an empty key is silently ignored.
        if (string.IsNullOrEmpty(keyA) || string.IsNullOrEmpty(keyB) || string.Equals(keyA, keyB, StringComparison.Ordinal))
            return Task.CompletedTask;
        // Ordering first makes (x, y) and (y, x) land on the same row, which the (lo, hi) storage
        // form requires.
        var (lo, hi) = Ordered(keyA, keyB);
        return db.WriteInTransactionAsync(async (conn, _) =>
        {
            // NOT EXISTS turns a repeated call into a no-op instead of a second row for the same
            // pair.
            const string sql = @"INSERT INTO DGC_TreeNodeDecision (Kind, KeyA, KeyB, KeyVersion, DateCreated)
SELECT @Distinct, @a, @b, @KeyVersion, @now
WHERE NOT EXISTS (SELECT 1 FROM DGC_TreeNodeDecision WHERE Kind = @Distinct AND KeyA = @a AND KeyB = @b)";
            await conn.ExecuteAsync(new CommandDefinition(sql, new { Distinct, a = lo, b = hi, KeyVersion, now = clock.Stamp() }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, ct: ct);
    }

    public Task<int> DeleteDistinctAsync(string keyA, string keyB, CancellationToken ct = default)
    {
        // Uses the same ordering as SetDistinctAsync, so the delete matches whichever argument
        // order the caller uses.
        var (lo, hi) = Ordered(keyA ?? "", keyB ?? "");
        return db.WriteInTransactionAsync(async (conn, _) =>
        {
            const string sql = "DELETE FROM DGC_TreeNodeDecision WHERE Kind = @Distinct AND KeyA = @a AND KeyB = @b";
            return await conn.ExecuteAsync(new CommandDefinition(sql, new { Distinct, a = lo, b = hi }, cancellationToken: ct)).ConfigureAwait(false);
        }, ct: ct);
    }

    // ---- A/B identity -----------------------------------------------------------
    // The opaque handle each tree needs to fetch profile A and profile B: a person's MergeKey
    // per provider. DGC_TreeNodeIdentity.

    public Task<List<TreeNodeIdentity>> GetIdentitiesAsync(string provider, CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            const string sql = @"SELECT MergeKey, Provider, ExternalId, DisplayName, Years, DateCreated FROM DGC_TreeNodeIdentity
WHERE Provider = @provider ORDER BY Id";
            var rows = await conn.QueryAsync<(string MergeKey, string Provider, string ExternalId, string DisplayName, string Years, string DateCreated)>(new CommandDefinition(sql, new { provider }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(r => new TreeNodeIdentity(r.MergeKey, r.Provider, r.ExternalId, r.DisplayName, r.Years, r.DateCreated)).ToList();
        }, ct);

    // The external id stored for one node under one provider, or null if not yet mapped.
    public async Task<TreeNodeIdentity?> GetIdentityAsync(string mergeKey, string provider, CancellationToken ct = default)
        => (await GetIdentitiesAsync(provider, ct).ConfigureAwait(false)).FirstOrDefault(i => string.Equals(i.MergeKey, mergeKey, StringComparison.Ordinal));

    public Task SetIdentityAsync(string mergeKey, string provider, string externalId, string displayName, string years,
        CancellationToken ct = default)
    {
        // An empty merge key or external id is ignored without error. The provider is not checked.
        if (string.IsNullOrEmpty(mergeKey) || string.IsNullOrEmpty(externalId)) return Task.CompletedTask;
        return db.WriteInTransactionAsync(async (conn, _) =>
        {
            // Delete-then-insert keeps one row per (MergeKey, Provider). Remapping a node also
            // refreshes its DateCreated.
            const string sql = @"DELETE FROM DGC_TreeNodeIdentity WHERE MergeKey = @mergeKey AND Provider = @provider;
INSERT INTO DGC_TreeNodeIdentity (MergeKey, Provider, ExternalId, DisplayName, Years, KeyVersion, DateCreated)
VALUES (@mergeKey, @provider, @externalId, @displayName, @years, @KeyVersion, @now);";
            await conn.ExecuteAsync(new CommandDefinition(sql,
                new { mergeKey, provider, externalId, displayName, years, KeyVersion, now = clock.Stamp() }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, ct: ct);
    }

    public Task<int> DeleteIdentityAsync(string mergeKey, string provider, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            const string sql = "DELETE FROM DGC_TreeNodeIdentity WHERE MergeKey = @mergeKey AND Provider = @provider";
            return await conn.ExecuteAsync(new CommandDefinition(sql, new { mergeKey, provider }, cancellationToken: ct)).ConfigureAwait(false);
        }, ct: ct);

    // ---- Surname variants --------------------------------------------------------------------

    public Task<List<SurnameVariant>> GetSurnameVariantsAsync(CancellationToken ct = default)
        => db.ReadAsync(async conn =>
        {
            // Keys are "primary|alt", compared case-insensitively. Operator rows are read first,
            // so an imported pair that differs only in case is dropped in their favour.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<SurnameVariant>();

            // Operator-added variants first (override imports when both exist)
            const string ownSql = "SELECT PrimarySurname, AlternateSurname, Source, DateCreated FROM DGC_SurnameVariant ORDER BY PrimarySurname, AlternateSurname";
            var own = await conn.QueryAsync<(string PrimarySurname, string AlternateSurname, string Source, string? DateCreated)>(new CommandDefinition(ownSql, cancellationToken: ct)).ConfigureAwait(false);
            foreach (var (primary, alt, source, created) in own)
            {
                // Rows with a blank side are skipped rather than returned as empty variants.
                if (string.IsNullOrWhiteSpace(primary) || string.IsNullOrWhiteSpace(alt)) continue;
                if (seen.Add($"{primary}|{alt}")) result.Add(new SurnameVariant(primary, alt, source, created));
            }

            // Imported dormedex data
            const string dormedexSql = "SELECT Surname, AlternateList FROM Surnames ORDER BY Surname";
            var dormedex = await conn.QueryAsync<(string Surname, string AlternateList)>(new CommandDefinition(dormedexSql, cancellationToken: ct)).ConfigureAwait(false);
            foreach (var (primary, altList) in dormedex)
            {
                if (string.IsNullOrWhiteSpace(primary) || string.IsNullOrWhiteSpace(altList)) continue;
                // For example, Surname "Smith" with AlternateList "Smyth, smith,,Smythe" yields
                // Smith|Smyth and Smith|Smythe. The empty entry is dropped, and "smith" is skipped
                // below.
                foreach (var alt in altList.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    // A primary that lists itself as an alternate, in any case, is skipped.
                    if (string.Equals(alt, primary.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    // Imported pairs always carry Source "dormedex" and a null DateCreated.
                    if (seen.Add($"{primary.Trim()}|{alt}")) result.Add(new SurnameVariant(primary.Trim(), alt, "dormedex", null));
                }
            }

            return result;
        }, ct);

    public Task<int> AddSurnameVariantsAsync(
        IEnumerable<(string Primary, string Alternate)> pairs,
        string source,
        CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            int added = 0;
            // One stamp serves the whole batch, so every pair added in a call shares the same
            // DateCreated.
            var now = clock.Stamp();
            foreach (var (primary, alt) in pairs)
            {
                // WHERE NOT EXISTS skips a pair already present, compared case-insensitively on both columns
                const string sql = @"INSERT INTO DGC_SurnameVariant (PrimarySurname, AlternateSurname, Source, DateCreated)
SELECT @primary, @alternate, @source, @now
WHERE NOT EXISTS (SELECT 1 FROM DGC_SurnameVariant
                  WHERE PrimarySurname = @primary COLLATE NOCASE AND AlternateSurname = @alternate COLLATE NOCASE)";
                // ExecuteAsync returns rows affected: 1 when inserted, 0 when NOT EXISTS skipped
                // the pair. A pair repeated within one batch is seen by its later insert in the
                // same transaction, so it is counted once. Empty input returns 0.
                added += await conn.ExecuteAsync(new CommandDefinition(sql, new { primary, alternate = alt, source, now }, cancellationToken: ct)).ConfigureAwait(false);
            }
            return added;
        }, ct: ct);
}
