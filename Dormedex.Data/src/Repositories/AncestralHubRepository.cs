/*
 * Stores and reads WikiTree-derived genealogy results: the people on a held kit's tree,
 * ancestor-hubs with their member chains, shared ancestors between two persons, and identity
 * candidates. Each Replace method runs inside one write transaction. It first deletes the existing
 * rows for its scope, limited to the "wikitree" provider, and then inserts the new set. Every
 * WikiTree Id is turned into a row id through PromoteAsync before it is written, and entries with
 * a blank WikiTree Id are skipped. Held kits are located by joining MatchKeys on MatchKey and
 * MatchSource to the owning RelativeId. The Get methods read through db.ReadAsync and map dynamic
 * rows with SqlConvert.
 */
using Dapper;
using Dormedex.Core;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Tree-anchors (the people ON your own tree), ancestor-hubs
/// (superpositions of chains onto one ancestral couple), shared ancestors between two persons,
/// and identity candidates. All keyed on GUIDs and the immutable WikiTree Id, so they survive a
/// merge or a reseed. A held kit is located by its holder: the profile whose MatchKeys row owns
/// the kit.
/// </summary>
public sealed partial class AncestralHubRepository
{
    /// <summary>
    /// Every write tags its rows with this provider, and every delete and read filters on it, so
    /// rows belonging to other providers are never touched or returned.
    /// </summary>
    public const string Provider = "wikitree";
    /// <summary>
    /// GetCandidatesAsync orders by the literals 'confirmed', 'suggested' and 'deferred' written in
    /// its SQL, so renaming one of these values breaks that ordering unless the SQL is changed too.
    /// </summary>
    public const string Suggested = "suggested";
    public const string Confirmed = "confirmed";
    public const string Rejected = "rejected";
    public const string Deferred = "deferred";

    /// <summary>
    /// clock.Stamp() is called once per write transaction, so every row written by one Replace call
    /// shares the same ComputeDate.
    /// </summary>
    private DormedexDatabase db;
    private IDormedexClock clock;

#pragma warning disable IDE0290
    public AncestralHubRepository(DormedexDatabase db, IDormedexClock clock)
    {
        this.db = db;
        this.clock = clock;
    }
#pragma warning restore IDE0290

    private const string ProfilesOfKit =
        @"SELECT p.Id FROM Profiles p JOIN MatchKeys owner ON owner.RelativeId = p.RelativeId
WHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source";

    /// <summary>The people ON a held kit's tree, and the depth at which each sits.</summary>
    public Task<bool> ReplaceAnchorsAsync(int source, string matchKey,
        IReadOnlyList<TreeAnchor> anchors, string treeHash, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // The holder is resolved before anything is deleted, so a kit with no holder returns
            // false and leaves that person's anchors as they were.
            long? person = await KeyHolderAsync(conn, source, matchKey, ct).ConfigureAwait(false);
            if (person is null)
                return false;   // a WikiTree-only kit has no holder person to anchor
            // The replace is total rather than merged. All of the holder's wikitree anchors go,
            // including a previous empty-set marker, while anchors under other providers remain.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM PersonTreeAnchor WHERE PersonId = @person AND Provider = @Provider",
                new { person, Provider }, cancellationToken: ct)).ConfigureAwait(false);
            string now = clock.Stamp();
            int written = 0;
            foreach (TreeAnchor anchor in anchors)
            {
                // Blank Ids do not count toward written, so a list that holds only blank entries
                // still produces the empty-set marker below.
                if (string.IsNullOrWhiteSpace(anchor.WikiTreeId))
                    continue;
                // PromoteAsync yields the id that is stored as AncestorPersonId.
                // GetAnchorsOfKitAsync resolves that id back to a WikiTree Id through Relatives.
                long ancestor = await PromoteAsync(conn, anchor.WikiTreeId, anchor.TreeName,
                    ct: ct).ConfigureAwait(false);
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO PersonTreeAnchor (PersonId, AncestorPersonId, Provider, Depth, TreeName, Confidence, TreeHash, ComputeDate)
VALUES (@person, @ancestor, @Provider, @Depth, @TreeName, @Confidence, @treeHash, @now)",
                    new { person, ancestor, Provider, anchor.Depth, anchor.TreeName,
                        anchor.Confidence, treeHash, now }, cancellationToken: ct))
                    .ConfigureAwait(false);
                written++;
            }
            // an empty anchor set is recorded too, as an anchor with no ancestor: the compute
            // ran and found the cousin is not on their tree
            if (written == 0)
            {
                // The marker row has a null ancestor, Depth 0 and Confidence 0. Readers can
                // therefore tell "never computed" (no rows at all) from "computed, nobody found"
                // (this single row). In GetAnchorsOfKitAsync it comes back with a null
                // AncestorWikiTreeId and sorts first because of its depth.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO PersonTreeAnchor (PersonId, AncestorPersonId, Provider, Depth, TreeName, Confidence, TreeHash, ComputeDate)
VALUES (@person, @ancestor, @Provider, @Depth, @TreeName, @Confidence, @treeHash, @now)",
                    new { person, ancestor = (long?)null, Provider, Depth = 0, TreeName = (string?)null,
                        Confidence = 0, treeHash, now }, cancellationToken: ct)).ConfigureAwait(false);
            }
            // True means the anchors were replaced; false means the kit had no holder person.
            return true;
        }, ct: ct);

    /// <summary>A held kit's tree-anchors, the nearest first.</summary>
    public async Task<List<TreeAnchor>> GetAnchorsOfKitAsync(int source, string kitKey,
        CancellationToken ct = default)
        => await db.ReadAsync(async conn =>
        {
            // The LEFT JOIN keeps the empty-set marker, whose AncestorPersonId matches no
            // Relatives row. Sorting by Depth, then TreeName, puts the nearest anchors first.
            IEnumerable<dynamic> rows = await conn.QueryAsync<dynamic>(new CommandDefinition(
                @"SELECT a.Id, a.PersonId, anc.WikiTreeId AS AncestorWikiTreeId, a.AncestorPersonId,
       a.Depth, a.TreeName, a.Confidence, a.TreeHash, a.ComputeDate
FROM PersonTreeAnchor a JOIN MatchKeys owner ON owner.RelativeId = a.PersonId
LEFT JOIN Relatives anc ON anc.Id = a.AncestorPersonId
WHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source AND a.Provider = @Provider
ORDER BY a.Depth, a.TreeName", new { source, kitKey, Provider }, cancellationToken: ct))
                .ConfigureAwait(false);
            // AncestorPersonId goes through SqlConvert.NullableLong because the marker row stores
            // NULL there, and a plain cast would fail on it.
            return rows.Select(r => new TreeAnchor
            {
                Id = (long)r.Id,
                PersonId = (long)r.PersonId,
                AncestorWikiTreeId = r.AncestorWikiTreeId as string,
                AncestorPersonId = SqlConvert.NullableLong(r.AncestorPersonId),
                Depth = (int)r.Depth,
                TreeName = r.TreeName as string,
                Confidence = (int)r.Confidence
            }).ToList();
        }, ct);

    /// <summary>
    /// Ancestor-hubs: a held kit's chains grouped by the ancestor they superimpose above.
    /// One hub per (ancestral couple, holder), recomputed whenever the kit's ladder is scored.
    /// </summary>
    public Task<bool> ReplaceHubsAsync(int source, string kitKey,
        IReadOnlyList<AncestorHub> hubs, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // When several profiles share the holder person, ORDER BY p.Id LIMIT 1 picks the
            // lowest profile id. All hubs of the kit hang off that one profile.
            long? profile = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(ProfilesOfKit + " ORDER BY p.Id LIMIT 1",
                new { source, kitKey }, cancellationToken: ct)).ConfigureAwait(false);
            // Returning before the delete leaves existing hubs untouched when the kit resolves to
            // no profile.
            if (profile is null)
                return false;
            // Member rows are deleted first because they find their hubs through AncestorHub. If
            // the hubs went first, that subquery would match nothing and the old members would
            // remain.
            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM AncestorHubMember WHERE HubId IN (SELECT Id FROM AncestorHub WHERE ProfileId = @profile AND Provider = @Provider);
DELETE FROM AncestorHub WHERE ProfileId = @profile AND Provider = @Provider;",
                new { profile, Provider }, cancellationToken: ct)).ConfigureAwait(false);
            string now = clock.Stamp();
            // Caches each member key's holder for this call, including null results. A key that
            // appears in many hubs, or has no holder, is therefore looked up only once.
            Dictionary<string, long?> holders = new(StringComparer.Ordinal);
            foreach (AncestorHub hub in hubs)
            {
                if (string.IsNullOrWhiteSpace(hub.WikiTreeId))
                    continue;
                // Unlike anchors, hubs pass the ancestor's name, birth and death years and sex to
                // PromoteAsync together with the WikiTree Id.
                long ancestor = await PromoteAsync(conn, hub.WikiTreeId, hub.Name, hub.BirthYear,
                    hub.DeathYear, hub.Sex, ct).ConfigureAwait(false);
                // The INSERT and last_insert_rowid() run in one command on the same connection,
                // which yields the new hub's Id for its member rows. TopSharedCm is the largest
                // member SharedCm, with nulls ignored: members at 45.2, null and 80.1 store 80.1.
                // MemberCount and MinGeneration are stored as supplied and are not recounted from
                // the member rows written below.
                long hubId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    @"INSERT INTO AncestorHub (ProfileId, AncestorPersonId, Provider, MemberCount, MinGeneration, TopSharedCm, ComputeDate)
VALUES (@profile, @ancestor, @Provider, @MemberCount, @MinGeneration, @top, @now);
SELECT last_insert_rowid();",
                    new { profile, ancestor, Provider, hub.MemberCount, hub.MinGeneration,
                        top = hub.Members.Max(m => m.SharedCm), now }, cancellationToken: ct))
                    .ConfigureAwait(false);
                foreach (HubMember member in hub.Members)
                {
                    if (!holders.TryGetValue(member.MatchKey, out long? person))
                        holders[member.MatchKey] = person =
                            await KeyHolderAsync(conn, source, member.MatchKey, ct).ConfigureAwait(false);
                    // A member whose match key has no holder person is skipped. Its hub row is
                    // still written.
                    if (person is null)
                        continue;
                    // The via ancestor is optional. A blank ViaWikiTreeId stores NULL, and
                    // PromoteAsync is not called for it.
                    long? via = string.IsNullOrWhiteSpace(member.ViaWikiTreeId) ? null :
                        await PromoteAsync(conn, member.ViaWikiTreeId!, ct: ct).ConfigureAwait(false);
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"INSERT INTO AncestorHubMember (HubId, PersonId, ViaAncestorPersonId, Generation, SharedCm)
VALUES (@hubId, @person, @via, @Generation, @SharedCm)",
                        new { hubId, person, via, member.Generation, member.SharedCm }, cancellationToken: ct))
                        .ConfigureAwait(false);
                }
            }
            // True means the kit's hubs were replaced; false means no profile owns the kit.
            return true;
        }, ct: ct);

    /// <summary>A held kit's ancestor-hubs, deepest-and-largest first.</summary>
    public async Task<List<AncestorHub>> GetHubsOfKitAsync(int source, string kitKey,
        CancellationToken ct = default)
        => await db.ReadAsync(async conn =>
        {
            // Hubs are reached through their profile and then the owner's MatchKeys row. The sort
            // puts the highest MinGeneration first, then the most members, then the largest
            // TopSharedCm, with missing cM values last.
            IEnumerable<dynamic> rows = await conn.QueryAsync<dynamic>(new CommandDefinition(
                @"SELECT h.Id, h.AncestorPersonId, anc.WikiTreeId AS AncestorWikiTreeId, anc.Name AS AncestorName,
       anc.BirthYear, anc.DeathYear, anc.Sex, h.MemberCount, h.MinGeneration, h.TopSharedCm, h.ComputeDate
FROM AncestorHub h JOIN Profiles p ON p.Id = h.ProfileId
JOIN MatchKeys owner ON owner.RelativeId = p.RelativeId
LEFT JOIN Relatives anc ON anc.Id = h.AncestorPersonId
WHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source AND h.Provider = @Provider
ORDER BY h.MinGeneration DESC, h.MemberCount DESC, h.TopSharedCm DESC NULLS LAST",
                new { source, kitKey, Provider }, cancellationToken: ct)).ConfigureAwait(false);
            // TopSharedCm is a nullable REAL and MemberCount an INT: route through the repo's
            // canonical converters, never `as double?` on a dynamic SQLite REAL.
            return rows.Select(r => new AncestorHub
            {
                Id = (long)r.Id,
                AncestorPersonId = SqlConvert.NullableLong(r.AncestorPersonId),
                AncestorWikiTreeId = r.AncestorWikiTreeId as string,
                AncestorName = r.AncestorName as string,
                BirthYear = SqlConvert.NullableInt(r.BirthYear),
                DeathYear = SqlConvert.NullableInt(r.DeathYear),
                Sex = r.Sex as string,
                MemberCount = SqlConvert.NullableInt(r.MemberCount) ?? 0,
                MinGeneration = SqlConvert.NullableInt(r.MinGeneration) ?? 0,
                TopSharedCm = SqlConvert.NullableDouble(r.TopSharedCm)
            }).ToList();
        }, ct);

    /// <summary>A hub's chains, by the kit held for each member (GUIDs survive a merge).</summary>
    public async Task<List<HubMember>> GetHubMembersAsync(long hubId, int source,
        CancellationToken ct = default)
        => await db.ReadAsync(async conn =>
        {
            // The subquery picks one key per member. `k.MatchSource = @source` evaluates to 1 or
            // 0, so DESC prefers a key from the requested source, and ties fall to the lowest
            // k.Id. A member holding keys only in other sources still gets one of them.
            IEnumerable<dynamic> rows = await conn.QueryAsync(new CommandDefinition(
                @"SELECT (SELECT k.MatchKey FROM MatchKeys k WHERE k.RelativeId = m.PersonId
         ORDER BY k.MatchSource = @source DESC, k.Id LIMIT 1) AS MatchKey,
       via.WikiTreeId AS Via, m.Generation, m.SharedCm
FROM AncestorHubMember m
LEFT JOIN Relatives via ON via.Id = m.ViaAncestorPersonId
WHERE m.HubId = @hubId
ORDER BY m.Generation, m.Id", new { hubId, source }, cancellationToken: ct)).ConfigureAwait(false);
            // A member with no MatchKeys row at all comes back with an empty-string key rather
            // than null.
            return rows.Select(r => new HubMember(
                (string)(r.MatchKey ?? ""),
                r.Via as string,
                SqlConvert.Int(r.Generation),
                SqlConvert.NullableDouble(r.SharedCm))).ToList();
        }, ct);

    /// <summary>
    /// The chains shared, and the likely MRCA(s), between two persons computed in a session —
    /// not held as kits.
    /// </summary>
    public Task<bool> ReplaceSharedAncestorsAsync(string personGuidA, string personGuidB,
        IReadOnlyList<SharedAncestor> ancestors, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // This clears the pair's shared-ancestor rows in either orientation; A's rows with C
            // stay. An unknown GUID resolves to nothing and matches nothing.
            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM SharedAncestor WHERE Provider = @Provider
  AND PersonIdA IN (SELECT Id FROM People WHERE GUID IN (@a, @b)) AND PersonIdB IN (SELECT Id FROM People WHERE GUID IN (@a, @b))",
                new { Provider, a = personGuidA, b = personGuidB }, cancellationToken: ct)).ConfigureAwait(false);
            // Blank WikiTree Ids are skipped. With no usable ancestors the call only deletes, and
            // EnsurePersonAsync is never reached.
            string now = clock.Stamp();
            foreach (SharedAncestor sa in ancestors)
            {
                if (string.IsNullOrWhiteSpace(sa.WikiTreeId))
                    continue;
                // The ancestor is promoted with its name only. Years and sex are not passed here,
                // unlike in ReplaceHubsAsync.
                long ancestorId = await PromoteAsync(conn, sa.WikiTreeId, sa.Name, ct: ct)
                    .ConfigureAwait(false);
                (long first, long second) = string.CompareOrdinal(personGuidA, personGuidB) <= 0
                    ? (await PersonUpsertRepository.EnsurePersonAsync(conn, personGuidA, ct: ct).ConfigureAwait(false),
                       await PersonUpsertRepository.EnsurePersonAsync(conn, personGuidB, ct: ct).ConfigureAwait(false))
                    : (await PersonUpsertRepository.EnsurePersonAsync(conn, personGuidB, ct: ct).ConfigureAwait(false),
                       await PersonUpsertRepository.EnsurePersonAsync(conn, personGuidA, ct: ct).ConfigureAwait(false));
                // first and second hold the People ids in ordinal GUID order, so (A,B) and (B,A)
                // are stored in the same orientation. For example, with GUIDs "b1" and "a9", first
                // is the id for "a9". Both persons are ensured, and so created if needed, only
                // when there is an ancestor to write.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO SharedAncestor (PersonIdA, PersonIdB, AncestorPersonId, Provider, MeiosisA, MeiosisB, AverageMeioses, ComputeDate)
VALUES (@first, @second, @ancestorId, @Provider, @MeiosisA, @MeiosisB, @AverageMeioses, @now)",
                    new { first, second, ancestorId, Provider, sa.MeiosisA, sa.MeiosisB,
                        sa.AverageMeioses, now }, cancellationToken: ct)).ConfigureAwait(false);
            }
            // This returns true even when every ancestor was skipped, as long as the pair's old
            // rows were cleared.
            return true;
        }, ct: ct);

    /// <summary>Shared ancestors of one person, optionally restricted to one other person.</summary>
    public Task<List<SharedAncestor>> GetSharedAncestorsAsync(string personGuid,
        string? otherGuid = null, CancellationToken ct = default)
        => db.ReadAsync(async conn => (await conn.QueryAsync<SharedAncestor>(new CommandDefinition(
            @"SELECT sa.Id, pa.GUID AS PersonGuidA, pb.GUID AS PersonGuidB, anc.WikiTreeId,
       anc.Name AS AncestorName, sa.MeiosisA, sa.MeiosisB, sa.AverageMeioses, sa.ComputeDate
FROM SharedAncestor sa JOIN People pa ON pa.Id = sa.PersonIdA JOIN People pb ON pb.Id = sa.PersonIdB
JOIN Relatives anc ON anc.Id = sa.AncestorPersonId
WHERE sa.Provider = @Provider AND (pa.GUID = @personGuid OR pb.GUID = @personGuid)
  AND (@otherGuid IS NULL OR (pa.GUID = @otherGuid OR pb.GUID = @otherGuid))
ORDER BY sa.AverageMeioses", new { Provider, personGuid, otherGuid }, cancellationToken: ct))
            .ConfigureAwait(false)).ToList(), ct);

    /// <summary>Replace one person's candidate suggestions; confirmed and rejected rows survive.</summary>
    public Task ReplaceCandidatesAsync(string personGuid,
        IReadOnlyList<IdentityCandidate> candidates, CancellationToken ct = default)
        => db.WriteInTransactionAsync(async (conn, _) =>
        {
            // ResolveGuidAsync is used rather than EnsurePersonAsync, so an unknown GUID creates
            // no person and writes nothing.
            long? person = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct)
                .ConfigureAwait(false);
            if (person is null)
                return 0;
            // Only rows in the suggested status are cleared. Confirmed, rejected and deferred
            // decisions stay in place and block re-insertion below.
            await conn.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM PersonIdentityCandidate WHERE PersonId = @person AND Provider = @Provider AND Status = @Suggested",
                new { person, Provider, Suggested }, cancellationToken: ct)).ConfigureAwait(false);
            string now = clock.Stamp();
            int written = 0;
            foreach (IdentityCandidate candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate.WikiTreeId))
                    continue;
                // The NOT EXISTS guard keys on (person, provider, external id). A candidate
                // already confirmed, rejected or deferred keeps its status instead of being
                // re-suggested, and a repeated WikiTree Id within the list is written only once.
                // Each ExecuteAsync returns 1 or 0 for this reason. A NumericId that is missing or
                // not an integer stores NULL. Status is written as the candidate supplies it.
                written += await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO PersonIdentityCandidate (PersonId, Provider, ExternalId, ExternalNumericId, Confidence, MatchReason, Status, ComputeDate)
SELECT @person, @Provider, @WikiTreeId, @numeric, @Confidence, @Reason, @Status, @now
WHERE NOT EXISTS (SELECT 1 FROM PersonIdentityCandidate
                  WHERE PersonId = @person AND Provider = @Provider AND ExternalId = @WikiTreeId)",
                    new { person, Provider, candidate.WikiTreeId,
                        numeric = long.TryParse(candidate.NumericId, out long numeric) ? numeric : (long?)null,
                        candidate.Confidence, candidate.Reason, candidate.Status, now },
                    cancellationToken: ct)).ConfigureAwait(false);
            }
            // written counts only rows actually inserted; skipped and guarded candidates are not
            // included.
            return written;
        }, ct: ct);

    /// <summary>A person's identity candidates, confirmed first, then suggested and deferred.</summary>
    public Task<List<IdentityCandidate>> GetCandidatesAsync(string personGuid,
        CancellationToken ct = default)
        => db.ReadAsync(async conn => (await conn.QueryAsync<IdentityCandidate>(new CommandDefinition(
            @"SELECT c.Id, p.GUID AS PersonGuid, c.ExternalId AS WikiTreeId, c.ExternalNumericId AS NumericId,
       c.Confidence, c.MatchReason AS Reason, c.Status, c.ComputeDate
FROM PersonIdentityCandidate c JOIN People p ON p.Id = c.PersonId
WHERE c.Provider = @Provider AND p.GUID = @personGuid
ORDER BY CASE c.Status WHEN 'confirmed' THEN 0 WHEN 'suggested' THEN 1 WHEN 'deferred' THEN 2 ELSE 3 END,
         c.Confidence DESC", new { Provider, personGuid }, cancellationToken: ct))
            .ConfigureAwait(false)).ToList(), ct);
}
