using Dapper;
using Dormedex.Core;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// The People screen's data. Migrated from the original Django schema's <c>Relative</c>/
/// <c>MatchKey</c>/<c>Note</c> tables into the shared Dormedex schema: a "person" (Relative) is a real
/// person found in the DNA match pool (and/or the shared tree) — not an account holder, so they
/// may own a kit (<c>isProfileRelative</c>) and carry one or more match keys (<c>DNA_KeyTokens</c>).
/// Unlike <see cref="RelativesRepository"/>, which filters to people with
/// <c>relativeDateOfLastViewing IS NOT NULL</c> (Explorer tracking), this lists every person,
/// ordered by name — matching the original People list.
/// </summary>
public sealed partial class PeopleRepository
{
    private readonly DormedexDatabase db;
    private readonly IDormedexClock clock;

    // One shared marker the import drops a synthetic "no real record" profile under (the DNA
    // screen's KitUpload.WriteBatchAsync). It's filtered out of the list — it's an import artefact,
    // not a person — matching the original Django dna_People_ListTable, which excluded it.
    private const string FalsePositive = "False_Positive_Region";

    // A person counts as named as an ancestor when it's on the tree walk for some account —
    // anchored, reachable from an anchor's parents, or converged on as a common ancestor, in that
    // account's own connected sheet (server DDL strings, fragmented below).
    internal const string NamedAsAncestor =
        "(EXISTS (SELECT 1 FROM PersonTreeAnchor x WHERE x.AncestorPersonId = r.Id)\n" +
        " OR EXISTS (SELECT 1 FROM AncestorHub x WHERE x.AncestorPersonId = r.Id)\n" +
        " OR EXISTS (SELECT 1 FROM PersonCommonAncestor x WHERE x.AncestorPersonId = r.Id))";

    // Columns for the list/detail views. The people screen goes through DORMEDEX's shared Dormedex schema
    // (community-visible via tokens): the name/display flags and the freest contact/tree fields
    // are DORMEDEX's own, joined in by PersonGuid — not the per-account profile-cache columns.
    //  - IsWikiTreeAncestor: a real ancestor, named AND linked to a personal tree. Both users used
    //    this meaning, so it's the honest DORMEDEX equivalent of the old show-on-map flag.
    //  - OwnsProfile: DORMEDEX's real portal flag (Profiles.RelativeId) — terms of use — not anything
    //    derived from whether a view stamp happens to exist.
    //  - ManagedBy/BestKit/BestCm: the account-local profile-ancestor link cache, flattened onto
    //    the person so the screen shows its kit links directly (ManagedBy = the admin's curness
    //    comment about an in-line relationship; BestKit/BestCm = the closest kit link found so far).
    //  - CanBeProfileRelative was a cache flag under an older camelCase spelling that no surviving
    //    code reads — Db.CollectColumnNames keys Dapper's property mapping exactly, so the cache
    //    columns (its own and DNA_ManageOwnTreeLinks's) are correctly camel now and the stale alias
    //    is gone; the screen relies on IsWikiTreeAncestor and BestKit/BestCm instead.
    //  - TreeName: where the person came from — the shared provenance link.
    private const string PersonSelect =
        "SELECT r.Id, r.PersonGuid AS Guid, coalesce(r.RelativeName, '') AS Name, r.GivenName, r.Surname, r.Sex,\n" +
        "       r.WikiTreeId, r.BirthDate, r.BirthYear, r.BirthPlace, r.DeathDate, r.DeathYear, r.DeathPlace,\n" +
        "       r.ContactEmail AS Email, coalesce(r.IsTreeAncestor, 0) AS IsTreeOnly,\n" +
        "       EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,\n" +
        "       (SELECT COUNT(*) FROM MatchKeys k WHERE k.RelativeId = r.Id) AS KeyCount,\n" +
        "       (SELECT group_concat(DISTINCT k.MatchSource) FROM MatchKeys k WHERE k.RelativeId = r.Id) AS KeySources,\n" +
        "       (SELECT n.ResearchNotes FROM RelativeNotes n WHERE n.RelativeId = r.Id ORDER BY n.Id DESC LIMIT 1) AS Notes,\n" +
        "       (SELECT coalesce(l.TreeName, l.TreeKey) FROM DGC_PersonSourceLink l\n" +
        "         WHERE l.PersonGuid = r.PersonGuid ORDER BY l.Id LIMIT 1) AS TreeName,\n" +
        "       (coalesce(r.WikiTreeId, '') <> '' AND coalesce(r.IsTreeAncestor, 0) = 1 AND " + NamedAsAncestor + ") AS IsWikiTreeAncestor,\n" +
        "       r.ContactName AS ManagedBy,\n" +
        "       (SELECT COUNT(*) FROM ProfileToRelative t WHERE t.RelativeId = r.Id) AS MatchedKitCount,\n" +
        "       (SELECT p.Name FROM ProfileToRelative t JOIN Profiles p ON p.Id = t.ProfileId\n" +
        "         WHERE t.RelativeId = r.Id ORDER BY t.DNAShared DESC, t.Id LIMIT 1) AS BestKit,\n" +
        "       (SELECT max(t.DNAShared) FROM ProfileToRelative t WHERE t.RelativeId = r.Id) AS BestCm\n" +
        "FROM Relatives r";

    // A person's keys live in MatchKeys, joined to Relatives so each key carries the person's
    // PersonGuid (for profile/navigation) and name alongside. PersonId here is Relatives.Id.
    private const string KeySelect =
        "SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,\n" +
        "       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,\n" +
        "       r.RelativeName AS PersonName\n" +
        "FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId";

    public PeopleRepository(DormedexDatabase db, IDormedexClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// This uses the same marker exclusion as ListAsync, so the count equals the unfiltered list
    /// length. NULL names are counted because coalesce makes them '' rather than the marker.
    /// </summary>
    public Task<long> CountAsync(CancellationToken ct = default) =>
        this.db.ReadAsync(conn => conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                "SELECT COUNT(*) FROM Relatives WHERE coalesce(RelativeName, '') <> @FalsePositive",
                new { FalsePositive }, cancellationToken: ct)), ct);

    public Task<List<PersonRow>> ListAsync(string? nameFilter = null, int limit = 0, CancellationToken ct = default) =>
        this.db.ReadAsync(async conn =>
        {
            // Matches the original Django dna_People_ListTable, which lists EVERY person (its
            // dna_People_BuildQuery builds the bare Relative table and orders
            // dna_People_Order_Name) — there is no "only people with a profile" requirement, since
            // MyHeritage's hashed backend-ids make that historic gate useless. Plain COLLATE NOCASE
            // would put a leading quote or punctuation first (e.g. `'Anon as a title here`); sort
            // it after letters/digits instead, as Django does, and strip any leading spaces before
            // comparing.
            var sql = PersonSelect + " WHERE coalesce(r.RelativeName, '') <> @FalsePositive\n" +
                "   AND (@filter IS NULL OR r.RelativeName LIKE '%' || @filter || '%')\n" +
                " ORDER BY CASE WHEN substr(ltrim(coalesce(r.RelativeName, '')), 1, 1) GLOB '[A-Za-z0-9]' THEN 0 ELSE 1 END,\n" +
                "          ltrim(coalesce(r.RelativeName, '')) COLLATE NOCASE" + (limit > 0 ? " LIMIT @limit" : "");
            // A null or whitespace filter becomes NULL so the "@filter IS NULL" branch lists
            // everyone; other filters are trimmed. LIKE matches ASCII case-insensitively, and a
            // typed % or _ acts as a wildcard. The limit is always bound but only used when
            // positive, so 0 or a negative value means no limit. GLOB '[A-Za-z0-9]' is ASCII only,
            // so a name starting with an accented letter sorts with the punctuation group.
            var rows = await conn.QueryAsync(new CommandDefinition(sql,
                new { FalsePositive, filter = string.IsNullOrWhiteSpace(nameFilter) ? null : nameFilter.Trim(), limit }, cancellationToken: ct)).ConfigureAwait(false);
            var list = new List<PersonRow>();
            foreach (var r in rows) list.Add(Map(r));
            return list;
        }, ct);

    public Task<PersonRow?> GetAsync(string personGuid, CancellationToken ct = default) =>
        this.db.ReadAsync(async conn =>
        {
            var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            // GUID lookup and row read share one connection. An unknown GUID gives null rather
            // than an error.
            return id is null ? null : await GetByIdAsync(conn, id.Value, ct).ConfigureAwait(false);
        }, ct);

    private static async Task<PersonRow?> GetByIdAsync(SqliteConnection conn, long id, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            PersonSelect + " WHERE r.Id = @id", new { id }, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    /// <summary>Creates a person from the edit sheet's REAL fields; returns the new PersonGuid. The
    /// Notes go to RelativeNotes (the legacy Note row), a split schema can't hold.</summary>
    public Task<string> CreateAsync(PersonFields edit, string? personGuid = null, CancellationToken ct = default) =>
        this.db.WriteInTransactionAsync(async (conn, _) =>
        {
            // A caller-supplied GUID is used verbatim, untrimmed. Only a null or blank one gets a
            // fresh GUID.
            var guid = string.IsNullOrWhiteSpace(personGuid) ? Guid.NewGuid().ToString() : personGuid!;
            // Both statements run on one connection inside the transaction, so last_insert_rowid()
            // is this insert's Id. New rows always start with Status 0 and isProfileRelative 0. A
            // WikiTreeId of "" is stored as NULL.
            var id = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"INSERT INTO Relatives (RelativeName, GivenName, Surname, Sex, WikiTreeId, BirthDate, BirthYear, BirthPlace,
                       DeathDate, DeathYear, DeathPlace, ContactEmail, Status, isProfileRelative,
                       IsTreeAncestor, PersonGuid, StatusDate)
VALUES (@Name, @GivenName, @Surname, @Sex, nullif(@WikiTreeId, ''), @BirthDate, @birthYear, @BirthPlace,
        @DeathDate, @deathYear, @DeathPlace, @Email, 0, 0, @tree, @guid, @now);
SELECT last_insert_rowid();",
                new
                {
                    Name = edit.Name, GivenName = edit.GivenName, Surname = edit.Surname,
                    Sex = NormalizeSex(edit.Sex), WikiTreeId = edit.WikiTreeId,
                    BirthDate = edit.BirthDate, birthYear = Year(edit.BirthDate), BirthPlace = edit.BirthPlace,
                    DeathDate = edit.DeathDate, deathYear = Year(edit.DeathDate), DeathPlace = edit.DeathPlace,
                    Email = edit.Email, tree = edit.IsTreeOnly ? 1 : 0, guid, now = this.clock.Stamp(),
                }, cancellationToken: ct)).ConfigureAwait(false);
            // The note is saved in the same transaction as the person, so a failed note insert
            // rolls back the new person too.
            await SaveNoteAsync(conn, id, edit.Notes, ct).ConfigureAwait(false);
            return guid;
        }, ct: ct);

    /// <summary>Edits a person from the edit sheet's REAL fields. The name is always written; for the
    /// other fields null = untouched, and "" clears the WikiTree ID (nullif/CASE idiom). Notes are
    /// saved to RelativeNotes when given.</summary>
    public Task<bool> UpdateAsync(string personGuid, PersonFields edit, CancellationToken ct = default) =>
        this.db.WriteInTransactionAsync(async (conn, _) =>
        {
            // An unknown GUID writes nothing and reports false.
            var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id is null) return false;
            // RelativeName has no coalesce, so a null Name clears it. For the other text fields ""
            // is stored as-is; only WikiTreeId turns "" into NULL. BirthYear and DeathYear follow
            // their dates: a given date always rewrites the year with Year(date), and a null date
            // leaves both untouched.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE Relatives SET
    RelativeName = @Name,
    GivenName  = coalesce(@GivenName, GivenName),
    Surname    = coalesce(@Surname, Surname),
    Sex        = coalesce(@sex, Sex),
    WikiTreeId = CASE WHEN @WikiTreeId IS NULL THEN WikiTreeId ELSE nullif(@WikiTreeId, '') END,
    BirthDate  = coalesce(@BirthDate, BirthDate),
    BirthYear  = CASE WHEN @BirthDate IS NULL THEN BirthYear ELSE @birthYear END,
    BirthPlace = coalesce(@BirthPlace, BirthPlace),
    DeathDate  = coalesce(@DeathDate, DeathDate),
    DeathYear  = CASE WHEN @DeathDate IS NULL THEN DeathYear ELSE @deathYear END,
    DeathPlace = coalesce(@DeathPlace, DeathPlace),
    ContactEmail = coalesce(@Email, ContactEmail)
WHERE Id = @id",
                new
                {
                    id, Name = edit.Name, GivenName = edit.GivenName, Surname = edit.Surname,
                    sex = edit.Sex is null ? null : NormalizeSex(edit.Sex), edit.WikiTreeId,
                    edit.BirthDate, birthYear = Year(edit.BirthDate), edit.BirthPlace,
                    edit.DeathDate, deathYear = Year(edit.DeathDate), edit.DeathPlace, edit.Email,
                }, cancellationToken: ct)).ConfigureAwait(false);
            // Null Notes leaves notes alone. "" still reaches SaveNoteAsync and blanks an existing
            // note.
            if (edit.Notes is not null) await SaveNoteAsync(conn, id.Value, edit.Notes, ct).ConfigureAwait(false);
            return true;
        }, ct: ct);

    /// <summary>
    /// Saves a key (WikiTree ID) the user just surfaced as the right one for this person — matching
    /// the original dna_People_ExploreTree_ValWT's effect. ONLY sets the key: the ancestor status
    /// (isTreeAncestor) and curator notes (contactInformation) were never touched by the original on
    /// an explore — the privacy curness judgement is always a deliberate choice, never auto-derived
    /// from which node you clicked. The hidden/IsTreeOnly part of the original's separate Surf View
    /// save is likewise NOT here, since that flag is currently dormant on the schema side.
    /// </summary>
    public Task SetWikiTreeIdAsync(string personGuid, string wikiTreeId, CancellationToken ct = default) =>
        this.db.WriteInTransactionAsync(async (conn, _) =>
        {
            // An unknown GUID is silently ignored, and an empty wikiTreeId clears the column to
            // NULL.
            var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id is not null)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE Relatives SET WikiTreeId = nullif(@wikiTreeId, '') WHERE Id = @id",
                    new { id, wikiTreeId }, cancellationToken: ct)).ConfigureAwait(false);
            return 0;
        }, ct: ct);

    /// <summary>Upserts the person's latest note text (the legacy RelativeNotes row). A split
    /// Relatives table has no ResearchNotes column, so the note lives in its own row; a blank note
    /// with no row yet is a no-op.</summary>
    private async Task SaveNoteAsync(SqliteConnection conn, long personId, string? note, CancellationToken ct)
    {
        // Only the newest RelativeNotes row (highest Id) is read. That is the same row
        // PersonSelect shows as Notes, so an edit changes what the screen displays. Older rows are
        // never touched.
        var row = await conn.QuerySingleOrDefaultAsync<(long Id, string? Text)?>(new CommandDefinition(
            "SELECT Id, ResearchNotes AS Text FROM RelativeNotes WHERE RelativeId = @personId ORDER BY Id DESC LIMIT 1",
            new { personId }, cancellationToken: ct)).ConfigureAwait(false);
        if (row is null)
        {
            // A blank or whitespace-only note with no existing row creates nothing, so empty note
            // rows are never inserted.
            if (string.IsNullOrWhiteSpace(note)) return;
            // DateCreated and DateUpdated share one clock stamp, so a new note starts with them
            // equal.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO RelativeNotes (RelativeId, DateCreated, DateUpdated, ResearchNotes) VALUES (@personId, @now, @now, @note)",
                new { personId, now = this.clock.Stamp(), note = note ?? "" }, cancellationToken: ct)).ConfigureAwait(false);
        }
        else if (!string.Equals(row.Value.Text ?? "", note ?? "", StringComparison.Ordinal))
        {
            // Written only when the text differs ordinally, so DateUpdated moves only on a real
            // change. A blank note over an existing row still overwrites it with "" rather than
            // deleting the row.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE RelativeNotes SET ResearchNotes = @note, DateUpdated = @now WHERE Id = @id",
                new { id = row.Value.Id, now = this.clock.Stamp(), note = note ?? "" }, cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Port of the original dna_People_FindDuplicates: the same personal name (case- and
    /// surrounding-space-insensitive) held by more than one person row. Blank names, the import's
    /// marker name and rows without a PersonGuid are left out; each duplicate name comes back with
    /// the PersonGuids of all its rows.
    /// </summary>
    public Task<List<(string Name, List<string> Guids)>> FindDuplicateNamesAsync(CancellationToken ct = default) =>
        this.db.ReadAsync(async conn =>
        {
            // upper() folds ASCII letters only, so names that differ just in the case of a
            // non-ASCII letter land in separate groups. trim() strips spaces only. NULL names drop
            // out at the blank check before the marker comparison.
            const string sql =
                "SELECT upper(trim(RelativeName)) AS Name, group_concat(PersonGuid) AS Guids\n" +
                "FROM Relatives\n" +
                "WHERE trim(coalesce(RelativeName, '')) <> '' AND RelativeName <> @FalsePositive\n" +
                "  AND coalesce(PersonGuid, '') <> ''\n" +
                "GROUP BY upper(trim(RelativeName)) HAVING COUNT(*) > 1\n" +
                "ORDER BY 1";
            var rows = await conn.QueryAsync<(string Name, string Guids)>(new CommandDefinition(sql,
                new { FalsePositive }, cancellationToken: ct)).ConfigureAwait(false);
            // SQLite's group_concat joins with a comma by default, so splitting on ',' recovers
            // each PersonGuid. The order of the GUIDs within a group is not fixed by the query.
            // Name comes back upper-cased and trimmed, not as any row stored it.
            return rows.Select(r => (r.Name, r.Guids.Split(',').ToList())).ToList();
        }, ct);

    /// <summary>
    /// Null PersonGuid and Key become "". Source is cast to MatchSource without a range check.
    /// SQLite returns EXISTS as integer 0 or 1, so any non-zero value means the person owns a
    /// profile.
    /// </summary>
    private static PersonKey ToKey(KeyRow r) =>
        new(r.KeyId, r.PersonId, r.PersonGuid ?? "", (int)r.Source, r.Key ?? "", r.Name, r.OwnsProfile != 0) { PersonName = r.PersonName };

    /// <summary>
    /// A missing row passes through as null instead of throwing.
    /// </summary>
    private static PersonKey? ToKeyOrNull(KeyRow? r) => r is null ? null : ToKey(r);
}
