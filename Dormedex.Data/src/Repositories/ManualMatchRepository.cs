using Dapper;
using Dormedex.Core;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Persistence for shared matches kept out of the kit-vendor downloads. A
/// manual match is a row in <c>DGC_ManualMatch</c> recording one person the owner shares
/// chromosome segments with. This repository owns that table plus the classic rows a
/// manual match must also have for the desktop to see it: a <c>MatchKeys</c> entry and an
/// <c>ICWs</c> edge whose <c>MatchSource</c> is the reserved "Manual" source.
/// </summary>
public sealed class ManualMatchRepository
{
    private readonly DormedexDatabase _db;
    private readonly IDormedexClock _clock;

    /// <summary>Key prefix of a manual match's composite key, <c>manual:{guid}</c>.</summary>
    public const string KeyPrefix = "manual:";

    /// <summary>The stored source name shown in the desktop's match filters.</summary>
    public const string SourceName = "Manual";

    /// <summary>The first classic <c>MatchSource</c> code the desktop allows to be created.</summary>
    public const int FirstSourceCode = 100;

    /// <summary>The <c>DGC_SchemaInfo</c> key holding the reserved source code.</summary>
    public const string InfoSourceCode = "ManualSourceCode";

    public ManualMatchRepository(DormedexDatabase db, IDormedexClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>One stored manual match, raw as the legacy columns persist it.</summary>
    private sealed class Row
    {
        public string? Guid { get; set; }
        public long KitSource { get; set; }
        public string? KitKey { get; set; }
        public string? PersonGuid { get; set; }
        public string? DisplayName { get; set; }
        public double? SharedCm { get; set; }
        public string? TreeSource { get; set; }
        public string? TreeKey { get; set; }
        public string? WikiTreeAnchorId { get; set; }
        public string? Notes { get; set; }
        public string? DateCreated { get; set; }
        public string? DateUpdated { get; set; }
    }

    /// <summary>Legacy columns surface as <c>Text</c>, so map them conservatively.</summary>
    private static ManualMatchRow Map(Row r) => new(r.Guid ?? string.Empty, (int)r.KitSource, r.KitKey ?? string.Empty, r.DisplayName ?? string.Empty)
    {
        PersonGuid = string.IsNullOrEmpty(r.PersonGuid) ? null : r.PersonGuid,
        SharedCm = r.SharedCm ?? 0,
        TreeSource = string.IsNullOrEmpty(r.TreeSource) ? "NONE" : r.TreeSource!,
        TreeKey = r.TreeKey,
        WikiTreeAnchorId = r.WikiTreeAnchorId,
        Notes = r.Notes,
        DateCreated = r.DateCreated,
        DateUpdated = r.DateUpdated,
    };

    /// <summary>
    /// ManualMatchGuid is aliased to Guid so that Dapper fills Row.Guid by name.
    /// </summary>
    private const string Select =
        """
        SELECT ManualMatchGuid AS Guid, KitSource, KitKey, PersonGuid, DisplayName, SharedCm, TreeSource, TreeKey,
               WikiTreeAnchorId, Notes, DateCreated, DateUpdated
        FROM DGC_ManualMatch
        """;

    /// <summary>Manual matches recorded against one kit, ordered by name.</summary>
    public Task<System.Collections.Generic.List<ManualMatchRow>> ListForKitAsync(int kitSource, string kitKey, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var rows = await conn.QueryAsync<Row>(new CommandDefinition(
                Select + " WHERE KitSource = @kitSource AND upper(KitKey) = upper(@kitKey) ORDER BY DisplayName COLLATE NOCASE",
                new { kitSource, kitKey }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(Map).ToList();
        }, ct);

    /// <summary>
    /// Every manual match recorded against one bound person across all kits — what the
    /// match list shows for a person that real kits also match.
    /// </summary>
    public Task<System.Collections.Generic.List<ManualMatchRow>> ListForPersonAsync(string personGuid, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var guid = await CurrentGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            // A person who cannot be resolved yields an empty list, not null.
            if (guid is null) return new System.Collections.Generic.List<ManualMatchRow>();
            var rows = await conn.QueryAsync<Row>(new CommandDefinition(
                Select + " WHERE PersonGuid = @guid ORDER BY KitSource, DisplayName COLLATE NOCASE",
                new { guid }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(Map).ToList();
        }, ct);

    /// <summary>A manual match by its composite/Guid key, or null when unknown.</summary>
    public Task<ManualMatchRow?> GetAsync(string manualMatchGuid, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                Select + " WHERE ManualMatchGuid = @manualMatchGuid", new { manualMatchGuid }, cancellationToken: ct)).ConfigureAwait(false);
            return row is null ? null : Map(row);
        }, ct);

    /// <summary>
    /// Records one manual match against one kit: resolves or creates the "Manual" source
    /// row, places the person in the profile that claims the kit (a match with no place
    /// could never show up anywhere), and writes the <c>DGC_ManualMatch</c>, <c>MatchKeys</c>,
    /// and <c>ICWs</c> rows together. Returns false when no profile claims the kit.
    /// </summary>
    public Task<bool> AddAsync(ManualMatchRow match, CancellationToken ct = default) =>
        _db.WriteInTransactionAsync(async (conn, _) =>
        {
            // The kit is looked up before anything is written, so a refused add returns false
            // without reserving the "Manual" source or creating a relative.
            var placed = await FindKitAsync(conn, match.KitSource, match.KitKey, ct).ConfigureAwait(false);
            if (placed is not { } kit) return false;

            var now = _clock.Stamp();
            var source = await EnsureSourceAsync(conn, ct).ConfigureAwait(false);

            string? boundGuid = null;
            long personId;
            if (!string.IsNullOrEmpty(match.PersonGuid))
            {
                // Bound to an existing relative: its own desktop row, no invented birth
                // facts. Marked non-ancestor so it can never drift into the tree set.
                var existing = await PersonUpsertRepository.ResolveGuidAsync(conn, match.PersonGuid!, ct).ConfigureAwait(false);
                // Thrown inside the transaction, after the source may already have been reserved.
                if (existing is not { } id) throw new InvalidOperationException("That person no longer exists.");
                personId = id;
                // Stores the resolved row's current PersonGuid rather than the one passed in, so
                // the manual row names the person as Relatives holds them now.
                boundGuid = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT PersonGuid FROM Relatives WHERE Id = @personId", new { personId }, cancellationToken: ct)).ConfigureAwait(false);
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE Relatives SET IsTreeAncestor = 0 WHERE Id = @personId", new { personId }, cancellationToken: ct)).ConfigureAwait(false);
            }
            else
            {
                // A relative row must carry the desktop's column shape or the desktop's
                // Relatives reader chokes on it: Sex is '' for unknown, Status is 0 for
                // "not applicable" (1 is "Active", which marks a person living), and the
                // birth/death fields default to NULL.
                personId = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                    INSERT INTO Relatives (RelativeName, Sex, Status, DataSource, isProfileRelative, IsTreeAncestor,
                                           PersonGuid, StatusDate)
                    VALUES (@DisplayName, '', 0, @source, 0, 0, @guid, @now);
                    SELECT last_insert_rowid();
                    """, new { match.DisplayName, source, guid = Guid.NewGuid().ToString(), now }, cancellationToken: ct)).ConfigureAwait(false);
            }

            // A null PersonGuid in DGC_ManualMatch is what marks the person as unbound.
            // UpdateAsync and DeleteAsync rename or delete the relative only in that case.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO DGC_ManualMatch (ManualMatchGuid, KitSource, KitKey, PersonGuid, DisplayName, SharedCm,
                                             TreeSource, TreeKey, WikiTreeAnchorId, Notes, DateCreated, DateUpdated)
                VALUES (@Guid, @KitSource, @KitKey, @boundGuid, @DisplayName, @SharedCm,
                        @TreeSource, @TreeKey, @WikiTreeAnchorId, @Notes, @now, @now);
                INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
                VALUES (@source, @MatchKey, @DisplayName, @personId, 1);
                """, new
            {
                match.Guid, match.KitSource, match.KitKey, boundGuid, match.DisplayName,
                match.SharedCm, match.TreeSource, match.TreeKey, match.WikiTreeAnchorId, match.Notes,
                now, source, match.MatchKey, personId,
            }, cancellationToken: ct)).ConfigureAwait(false);

            // A match bound to the kit owner gets no profile link and no ICWs edge, so there is
            // never a self-edge. It still gets its MatchKeys row.
            if (personId != kit.OwnerId)
            {
                // The NOT EXISTS guard keeps an existing link, such as one from a downloaded
                // match, together with its DNAShared value, instead of adding a second row.
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO ProfileToRelative (ProfileId, RelativeId, DNAShared, LargestSegment, Segments, Side)
                    SELECT @profileId, @personId, @SharedCm, 0, 0, ''
                    WHERE NOT EXISTS (SELECT 1 FROM ProfileToRelative WHERE ProfileId = @profileId AND RelativeId = @personId);
                    INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs, NumSegments, LargestSegment, DateAdded)
                    VALUES (@ownerId, @personId, @source, @SharedCm, 0, 0, @now);
                    """, new
                {
                    profileId = kit.ProfileId, personId, ownerId = kit.OwnerId, match.SharedCm,
                    source, now,
                }, cancellationToken: ct)).ConfigureAwait(false);
            }

            return true;
        }, true, ct);

    /// <summary>
    /// Saves an edited manual match: its own row always, and — when it has been placed in
    /// a profile — the matching <c>MatchKeys</c>/<c>ICWs</c> values so the desktop shows
    /// the same name and shared-cM the list does. The edited name is also the relative's
    /// name while the person is unbound; a bound person keeps their own name.
    /// </summary>
    public Task UpdateAsync(string manualMatchGuid, string displayName, double sharedCm, string? notes, CancellationToken ct = default) =>
        _db.WriteInTransactionAsync(async (conn, _) =>
        {
            var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                Select + " WHERE ManualMatchGuid = @manualMatchGuid", new { manualMatchGuid }, cancellationToken: ct)).ConfigureAwait(false);
            // An unknown key is a silent no-op. The 0 exists only because the transactional lambda
            // must return a value.
            if (row is null) return 0;
            var match = Map(row);
            var now = _clock.Stamp();
            // The manual row is saved before placement is looked up, so an edit still sticks when
            // the match is not placed in any profile.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE DGC_ManualMatch SET DisplayName = @displayName, SharedCm = @sharedCm, Notes = @notes, DateUpdated = @now " +
                "WHERE ManualMatchGuid = @manualMatchGuid",
                new { displayName, sharedCm, notes, now, manualMatchGuid }, cancellationToken: ct)).ConfigureAwait(false);

            var placed = await FindPlacementAsync(conn, match, ct).ConfigureAwait(false);
            if (placed is not { } p) return 0;
            // Only the owner-to-person ICWs edge with the manual source changes. Edges from other
            // sources keep their own cMs.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE MatchKeys SET MatchName = @displayName WHERE MatchSource = @source AND MatchKey = @key;" +
                "UPDATE ICWs SET cMs = @sharedCm WHERE MatchSource = @source AND RelativeId1 = @ownerId AND RelativeId2 = @personId;",
                new { displayName, sharedCm, source = p.MatchSource, key = match.MatchKey, ownerId = p.OwnerId, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            if (match.PersonGuid is null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE Relatives SET RelativeName = @displayName WHERE Id = @personId",
                    new { displayName, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            }
            return 0;
        }, true, ct);

    /// <summary>
    /// Removes a manual match: the <c>DGC_ManualMatch</c> row, its <c>MatchKeys</c> and
    /// <c>ICWs</c> rows, the profile link once no match ties the owner to the person any
    /// more, and then an unbound relative that nothing else refers to.
    /// </summary>
    public Task DeleteAsync(string manualMatchGuid, CancellationToken ct = default) =>
        _db.WriteInTransactionAsync(async (conn, _) =>
        {
            var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                Select + " WHERE ManualMatchGuid = @manualMatchGuid", new { manualMatchGuid }, cancellationToken: ct)).ConfigureAwait(false);
            if (row is null) return 0;
            var match = Map(row);
            // Placement needs the kit and match key from the loaded row, and it must be read while
            // the MatchKeys row still exists.
            var placed = await FindPlacementAsync(conn, match, ct).ConfigureAwait(false);
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM DGC_ManualMatch WHERE ManualMatchGuid = @manualMatchGuid",
                new { manualMatchGuid }, cancellationToken: ct)).ConfigureAwait(false);
            // An unplaced match loses only its own row.
            if (placed is not { } p) return 0;

            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM MatchKeys WHERE MatchSource = @source AND MatchKey = @key;" +
                "DELETE FROM ICWs WHERE MatchSource = @source AND RelativeId1 = @ownerId AND RelativeId2 = @personId;",
                new { source = p.MatchSource, key = match.MatchKey, ownerId = p.OwnerId, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);

            if (match.PersonGuid is null)
            {
                // For an unbound person, every manual-source edge into them is removed for any
                // owner. Profile links then go only where no ICWs edge of any source touches the
                // person.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM ICWs WHERE MatchSource = @source AND RelativeId2 = @personId;" +
                    "DELETE FROM ProfileToRelative WHERE RelativeId = @personId\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM ICWs x WHERE x.RelativeId1 = @personId OR x.RelativeId2 = @personId);",
                    new { source = p.MatchSource, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            }

            // The kit link below goes once the last match bridging the owner to the
            // person is gone (a real kit match may have linked them too).
            var stillLinked = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                SELECT COUNT(*) FROM ICWs
                WHERE (RelativeId1 = @ownerId AND RelativeId2 = @personId) OR (RelativeId1 = @personId AND RelativeId2 = @ownerId)
                """, new { ownerId = p.OwnerId, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            // Both directions are counted, and any source counts, so a link that a downloaded
            // match also supports stays.
            if (stillLinked == 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM ProfileToRelative WHERE ProfileId = @profileId AND RelativeId = @personId",
                    new { profileId = p.ProfileId, personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            }

            if (match.PersonGuid is null)
            {
                // The relative goes only when no table still refers to it. Merge provenance counts
                // only while not undone, with a NULL IsUndone counting as not undone. A bound
                // person's relative is never deleted here.
                await conn.ExecuteAsync(new CommandDefinition("""
                    DELETE FROM Relatives WHERE Id = @personId
                      AND NOT EXISTS (SELECT 1 FROM MatchKeys x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM ProfileToRelative x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM ProfileToMatches x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM ICWs x WHERE x.RelativeId1 = @personId OR x.RelativeId2 = @personId)
                      AND NOT EXISTS (SELECT 1 FROM Matches x WHERE x.RelativeId1 = @personId OR x.RelativeId2 = @personId)
                      AND NOT EXISTS (SELECT 1 FROM PersonRelationships x WHERE x.PersonId = @personId OR x.RelatedPersonId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM Ahnentafels x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM RelativeNotes x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM Profiles x WHERE x.RelativeId = @personId)
                      AND NOT EXISTS (SELECT 1 FROM MergeProvenance x WHERE x.SurvivorPersonId = @personId AND coalesce(x.IsUndone, 0) = 0)
                      AND NOT EXISTS (SELECT 1 FROM DGC_PersonLink x WHERE x.PersonGuidA = Relatives.PersonGuid OR x.PersonGuidB = Relatives.PersonGuid)
                      AND NOT EXISTS (SELECT 1 FROM DGC_PersonSourceLink x WHERE x.PersonGuid = Relatives.PersonGuid);
                    """, new { personId = p.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            }

            return 0;
        }, true, ct);

    /// <summary>The reserved classic <c>MatchSource</c> code, or null before first use.</summary>
    public Task<int?> GetSourceCodeAsync(CancellationToken ct = default) =>
        _db.ReadAsync(conn => ReadSourceCodeAsync(conn, ct), ct);

    private static async Task<int?> ReadSourceCodeAsync(SqliteConnection conn, CancellationToken ct)
    {
        var text = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT Value FROM DGC_SchemaInfo WHERE Key = @key", new { key = InfoSourceCode }, cancellationToken: ct)).ConfigureAwait(false);
        // Null when the key is absent or its value is not an integer.
        return int.TryParse(text, out var code) ? code : null;
    }

    /// <summary>
    /// Resolves the reserved "Manual" classic source, creating it once at the first free
    /// code at or above <see cref="FirstSourceCode"/> when the stored code is missing or no
    /// longer has a source row.
    /// </summary>
    private static async Task<int> EnsureSourceAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Both checks must pass. A stored code with no Sources row, or a value that is not an
        // integer, leads to a new source.
        if (await ReadSourceCodeAsync(conn, ct).ConfigureAwait(false) is { } known &&
            await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM Sources WHERE SourceCode = @known", new { known }, cancellationToken: ct)).ConfigureAwait(false) > 0)
        {
            return known;
        }

        // One past the highest code at or above FirstSourceCode, or FirstSourceCode itself when
        // none is that high. Codes 1, 2, 100 and 105 give 106; codes 1 and 2 alone give 100. Codes
        // below 100 never count.
        var code = (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT max(@first, coalesce((SELECT max(SourceCode) + 1 FROM Sources WHERE SourceCode >= @first), @first))",
            new { first = FirstSourceCode }, cancellationToken: ct)).ConfigureAwait(false);
        // The code is stored as text in DGC_SchemaInfo, and ReadSourceCodeAsync parses it back.
        // INSERT OR REPLACE overwrites a stale code whose Sources row is gone.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO Sources (SourceCode, SourceName, ShortName, ColorMe, NoDelete, DivideBasePairs, HasSegmentData)
            VALUES (@code, @SourceName, 'Mn', '&h00808080', 1, 0, 0);
            INSERT OR REPLACE INTO DGC_SchemaInfo (Key, Value) VALUES (@key, @text);
            """, new { code, SourceName, key = InfoSourceCode, text = code.ToString() }, cancellationToken: ct)).ConfigureAwait(false);
        return code;
    }

    /// <summary>
    /// The owner and profile of the kit carrying this composite key, as the placement the
    /// manual match joins; the lowest key and profile ids win. Null when no profile claims
    /// the kit.
    /// </summary>
    private static async Task<(long OwnerId, long ProfileId)?> FindKitAsync(SqliteConnection conn, int kitSource, string kitKey, CancellationToken ct)
    {
        // Dapper fills the value tuple by column position, so OwnerId and ProfileId must stay in
        // this order. ORDER BY with LIMIT 1 makes the choice fixed when several keys or profiles
        // match.
        return await conn.QueryFirstOrDefaultAsync<(long OwnerId, long ProfileId)?>(new CommandDefinition("""
            SELECT k.RelativeId AS OwnerId, p.Id AS ProfileId
            FROM MatchKeys k JOIN Profiles p ON p.RelativeId = k.RelativeId
            WHERE k.MatchSource = @kitSource AND upper(k.MatchKey) = upper(@kitKey)
            ORDER BY k.Id, p.Id LIMIT 1
            """, new { kitSource, kitKey }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Where this manual match was set into one profile, resolved from its composite key
    /// — the same key the desktop stores and matches on.
    /// </summary>
    private static async Task<(int MatchSource, long PersonId, long OwnerId, long ProfileId)?> FindPlacementAsync(SqliteConnection conn, ManualMatchRow match, CancellationToken ct)
    {
        // Null when no manual match has ever reserved a source, or when the stored code does not
        // parse.
        if (await ReadSourceCodeAsync(conn, ct).ConfigureAwait(false) is not { } source) return null;
        var personId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT RelativeId FROM MatchKeys WHERE MatchSource = @source AND MatchKey = @key LIMIT 1",
            new { source, key = match.MatchKey }, cancellationToken: ct)).ConfigureAwait(false);
        if (personId is not { } id) return null;
        // The owner and profile are worked out again from the kit on every call, not stored. If no
        // profile claims the kit any more, the match counts as unplaced.
        return await FindKitAsync(conn, match.KitSource, match.KitKey, ct).ConfigureAwait(false) is { } kit
            ? (source, id, kit.OwnerId, kit.ProfileId)
            : null;
    }

    /// <summary>The identifier's current Guid, following merge redirects; null when unknown.</summary>
    private static async Task<string?> CurrentGuidAsync(SqliteConnection conn, string personGuid, CancellationToken ct)
    {
        var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
        // Null when the identifier does not resolve to a Relatives row.
        return id is null ? null : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT PersonGuid FROM Relatives WHERE Id = @id", new { id }, cancellationToken: ct)).ConfigureAwait(false);
    }
}
