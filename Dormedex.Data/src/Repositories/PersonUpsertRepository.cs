/*
 * Finds an existing person row in Relatives by one of three identities (an app guid, a match
 * source and key pair, or a WikiTree or FamilySearch id), inserts a new row from a PersonSeed when
 * nothing matches, and reports which happened. Each identity has an instance method that runs on a
 * connection managed by DormedexDatabase, plus a static form that takes a SqliteConnection so
 * several lookups and inserts can join a caller's transaction. Every create path ends in the
 * shared InsertAsync, and the match-key path then adds a MatchKeys row. Lookups take the lowest
 * matching Id, so duplicate rows resolve the same way each time.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dormedex.Data;

namespace Dormedex.Data.Repositories;

public sealed class PersonUpsertRepository
{
    /// <summary>
    /// Provider names are compared exactly by the switch in GetOrCreateByExternalIdAsync, so any
    /// other spelling or casing, such as "WikiTree", is rejected as unknown.
    /// </summary>
    public const string ProviderWikiTree = "wikitree";
    public const string ProviderFamilySearch = "familysearch";

    private readonly DormedexDatabase _db;
    public PersonUpsertRepository(DormedexDatabase db) { _db = db; }

    // ---- Standalone entry points (writes are transaction-wrapped) ----

    public Task<long?> ResolveGuidAsync(string personGuid, CancellationToken ct = default)
        => _db.ReadAsync(conn => ResolveGuidAsync(conn, personGuid, ct), ct);

    /// <summary>Upsert by app-minted person guid; returns (relativeId, created).</summary>
    public Task<(long Id, bool Created)> GetOrCreateByGuidAsync(string personGuid, PersonSeed seed, CancellationToken ct = default)
        => _db.WriteInTransactionAsync((conn, _) => GetOrCreateByGuidAsync(conn, personGuid, seed, ct), true, ct);

    public Task<(long Id, bool Created)> GetOrCreateByMatchKeyAsync(int matchSource, string matchKey, PersonSeed seed, CancellationToken ct = default)
        => _db.WriteInTransactionAsync((conn, _) => GetOrCreateByMatchKeyAsync(conn, matchSource, matchKey, seed, ct), true, ct);

    public Task<(long Id, bool Created)> GetOrCreateByExternalIdAsync(string provider, string externalId, PersonSeed seed, CancellationToken ct = default)
        => _db.WriteInTransactionAsync((conn, _) => GetOrCreateByExternalIdAsync(conn, provider, externalId, seed, ct), true, ct);

    // ---- Connection/transaction-taking forms (compose into a caller's transaction) ----

    public static async Task<long?> ResolveGuidAsync(SqliteConnection conn, string personGuid, CancellationToken ct)
    {
        // Blank or whitespace input returns null without querying, while the create methods throw
        // on the same input.
        if (string.IsNullOrWhiteSpace(personGuid)) return null;
        long? direct = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT Id FROM Relatives WHERE PersonGuid = @personGuid COLLATE NOCASE ORDER BY Id LIMIT 1",
            new { personGuid }, cancellationToken: ct)).ConfigureAwait(false);
        // A live row carrying the guid wins; merge history is consulted only when no such row
        // exists.
        if (direct.HasValue) return direct;

        // Merge-survivor fallback: a deleted losing guid resolves to its surviving person.
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT r.Id\n" +
            "FROM MergeProvenance m JOIN Relatives r ON r.Id = m.SurvivorPersonId\n" +
            "WHERE m.MergedPersonGuid = @personGuid COLLATE NOCASE AND coalesce(m.IsUndone, 0) = 0\n" +
            "ORDER BY m.Id DESC LIMIT 1",
            new { personGuid }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Resolve by guid; else insert the person with that guid; returns (Id, Created).</summary>
    public static async Task<(long Id, bool Created)> GetOrCreateByGuidAsync(SqliteConnection conn, string personGuid, PersonSeed seed, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(personGuid)) throw new ArgumentException("A person guid is required.", nameof(personGuid));

        // Because resolution includes the merge fallback, a merged-away guid returns the
        // survivor's Id with Created false, and no new row is given that guid.
        long? existing = await ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
        if (existing.HasValue) return (existing.Value, false);
        long created = await InsertAsync(conn, seed, personGuid, wikiTreeId: null, familySearchId: null, ct).ConfigureAwait(false);
        return (created, true);
    }

    /// <summary>Resolve by match key (ground truth), else insert the person and register the key (isPrimaryKey = 1).</summary>
    public static async Task<(long Id, bool Created)> GetOrCreateByMatchKeyAsync(SqliteConnection conn, int matchSource, string matchKey, PersonSeed seed, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(matchKey)) throw new ArgumentException("A match key is required.", nameof(matchKey));

        // Joining Relatives means a key whose RelativeId has no row is ignored, so a new person
        // and a second MatchKeys row with the same key are created.
        long? existing = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT k.RelativeId\n" +
            "FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId\n" +
            "WHERE k.MatchKey = @matchKey AND k.MatchSource = @matchSource\n" +
            "ORDER BY k.Id LIMIT 1",
            new { matchKey, matchSource }, cancellationToken: ct)).ConfigureAwait(false);
        if (existing.HasValue) return (existing.Value, false);

        // The relative is inserted first because the key row needs its Id. When calling this
        // static form directly, run it inside a transaction so that a failed key insert does not
        // leave a person without its key.
        long created = await InsertAsync(conn, seed, personGuid: Guid.NewGuid().ToString(), wikiTreeId: null, familySearchId: null, ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)\n" +
            "VALUES (@matchSource, @matchKey, @name, @created, 1)",
            new { matchSource, matchKey, name = seed.Name, created }, cancellationToken: ct)).ConfigureAwait(false);
        return (created, true);
    }

    /// <summary>Resolve by external id (wikitree -> WikiTreeId, familysearch -> FamilySearchId); else insert with that id.</summary>
    public static async Task<(long Id, bool Created)> GetOrCreateByExternalIdAsync(SqliteConnection conn, string provider, string externalId, PersonSeed seed, CancellationToken ct)
    {
        // The id is checked before the provider, so a blank id with an unknown provider reports
        // the id.
        if (string.IsNullOrWhiteSpace(externalId)) throw new ArgumentException("An external id is required.", nameof(externalId));

        // The column name comes only from these two literals, so the concatenated SQL below can
        // name only WikiTreeId or FamilySearchId.
        string column = provider switch
        {
            ProviderWikiTree => "WikiTreeId",
            ProviderFamilySearch => "FamilySearchId",
            _ => throw new ArgumentException("Unknown provider '" + provider + "'.", nameof(provider))
        };
        long? existing = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT Id FROM Relatives WHERE " + column + " = @externalId COLLATE NOCASE ORDER BY Id LIMIT 1",
            new { externalId }, cancellationToken: ct)).ConfigureAwait(false);
        if (existing.HasValue) return (existing.Value, false);

        // Exactly one of the two id columns is filled, matching the provider resolved above; the
        // other stays null.
        long created = await InsertAsync(conn, seed, Guid.NewGuid().ToString(),
            wikiTreeId: provider == ProviderWikiTree ? externalId : null,
            familySearchId: provider == ProviderFamilySearch ? externalId : null,
            ct).ConfigureAwait(false);
        return (created, true);
    }

    /// <summary>
    /// Inserts one Relatives row from the seed and returns its new rowid. The batch runs the INSERT
    /// and then SELECT last_insert_rowid() on the same connection, and the scalar read returns that
    /// id. isProfileRelative is always written as 0.
    /// </summary>
    private static Task<long> InsertAsync(SqliteConnection conn, PersonSeed seed, string? personGuid, string? wikiTreeId, string? familySearchId, CancellationToken ct)
    {
        const string sql = @"INSERT INTO Relatives
    (RelativeName, Sex, DataSource, isProfileRelative, PersonGuid, WikiTreeId, FamilySearchId,
     IsTreeAncestor, BirthYear, BirthPlace, DeathYear, DeathPlace,
     GivenName, Surname, BirthDate, DeathDate)
VALUES
    (@Name, @Sex, @DataSource, 0, @personGuid, @wikiTreeId, @familySearchId,
     @isTreeAncestor, @BirthYear, @BirthPlace, @DeathYear, @DeathPlace,
     @GivenName, @Surname, @BirthDate, @DeathDate);
SELECT last_insert_rowid();";

        return conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new
        {
            seed.Name, seed.Sex, seed.DataSource, personGuid, wikiTreeId, familySearchId,
            isTreeAncestor = seed.IsTreeAncestor == false ? 0 : 1, // default 1 unless explicitly false
            seed.BirthYear, seed.BirthPlace, seed.DeathYear, seed.DeathPlace,
            seed.GivenName, seed.Surname, seed.BirthDate, seed.DeathDate
        }, cancellationToken: ct));
    }
}
