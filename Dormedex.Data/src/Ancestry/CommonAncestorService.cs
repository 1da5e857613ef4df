/*
 * Finds ancestors that appear in more than one tree linked to a profile and writes shared-ancestor
 * data for them. The trees are the profile's relatives' Ahnentafel rows plus the profile owner's
 * own rows. Each identity key that occurs in at least two trees is promoted to a Relatives row,
 * linked back to each tree and given a hub with one member per tree. Tree roots that are also an
 * ICW pair get one pair row per shared ancestor, and parent edges are added between promoted
 * ancestors. All reads happen before the transaction opens, and every delete and insert runs
 * inside it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Ancestry;

namespace Dormedex.Data.Ancestry;

// Loads ancestor trees + ICW/DNA data, then writes on one connection/transaction:
// ancestors shared across trees promoted to relatives (deterministic PersonGuid), hub rows
// per common ancestor, PersonCommonAncestor rows per ICW pair (MRCA flagged), and parent
// relationships between promoted ancestors. Idempotent per profile: existing provider hub
// and pair rows are replaced for the profile each call.
public sealed class CommonAncestorService
{
    private DormedexDatabase db;
    private IDormedexClock clock;

    /// <summary>
    /// Tags hub and pair rows so the staging delete only removes this provider's rows, and is
    /// written as the Sources value of derived relationships.
    /// </summary>
    private const string Provider = "gedcom";
    // Large hubs still rank via MemberCount but don't fan out into quadratic pair rows.
    private const int MaxHubSizeForPairs = 100;

    /// <summary>
    /// Both dependencies are kept for the service's lifetime: db runs the write callback and clock
    /// supplies the single ComputeDate stamp used for every row in a run.
    /// </summary>
    public CommonAncestorService(DormedexDatabase db, IDormedexClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public Task<CommonAncestorRunResult> DiscoverForProfileAsync(long profileId, CancellationToken ct = default) =>
        db.WriteAsync(async conn =>
        {
            var ownerId = await conn.ExecuteScalarAsync<long?>(
                new CommandDefinition("SELECT RelativeId FROM Profiles WHERE Id=@profileId",
                    new { profileId }, cancellationToken: ct));
            var trees = await LoadTreesAsync(conn, profileId, ct);
            // Returning here happens before the transaction and the staging delete, so a profile
            // with no Ahnentafel rows keeps whatever hub and pair rows it already had.
            if (trees.Count == 0) return new CommonAncestorRunResult(0, 0, 0, 0, 0, 0);

            // Identity-key occurrences across all trees; ICW pairs; DNA shared cM.
            var idx = new Dictionary<string, (AncestorEntry Entry, Dictionary<long, long> Trees)>();
            foreach (var (treeRoot, entries) in trees)
                foreach (var a in entries)
                {
                    // Entries without a usable key (blank or "Unknown" surname, or no birth year)
                    // never take part in matching, promotion or relationship derivation.
                    var key = IdentityKey(a);
                    if (key is null) continue;
                    // The first entry seen for a key is kept as the representative whose name,
                    // years and places are used if it is promoted.
                    if (!idx.TryGetValue(key, out var e)) idx[key] = e = (a, new Dictionary<long, long>());
                    // Per tree, the smallest seq wins. If a key sits at seq 12 and seq 5 in the
                    // same tree, 5 is stored, so the closest occurrence sets that tree's
                    // generation.
                    if (!e.Trees.TryGetValue(treeRoot, out var s) || a.Seq < s) e.Trees[treeRoot] = a.Seq;
                }

            // Tree roots are the relative ids the Ahnentafel rows were grouped by, so ICW pairs
            // are filtered to relatives that actually have a tree here.
            var matchIds = trees.Select(t => t.TreeRoot).ToList();
            var icw = await LoadIcwPairsAsync(conn, matchIds, ct);
            var sharedCm = await LoadSharedCmAsync(conn, profileId, ct);

            // Opened after all lookups, so the deletes below and every insert commit together at
            // CommitAsync. If anything throws first, the transaction is disposed without being
            // committed.
            await using var hubTx = await conn.BeginTransactionAsync(ct);

            // ---- staging: clear + load ---------------------------------
            await conn.ExecuteAsync(new CommandDefinition(
                """
                DELETE FROM AncestorHubMember WHERE HubId IN (SELECT Id FROM AncestorHub WHERE ProfileId=@profileId AND Provider=@Provider);
                DELETE FROM AncestorHub WHERE ProfileId=@profileId AND Provider=@Provider;
                DELETE FROM PersonCommonAncestor WHERE Provider=@Provider
                    AND PersonIdA IN (SELECT RelativeId FROM ProfileToRelative WHERE ProfileId=@profileId
                                      UNION SELECT RelativeId FROM Profiles WHERE Id=@profileId);
                """,
                new { profileId, Provider }, cancellationToken: ct));

            // Promotion: deterministic relative per identity key; insert only when
            // no promoted relative with that key exists yet.
            var promotedByGuid = await LoadPromotedIndexAsync(conn, ct);

            // Taken once so hubs, pairs and relationships written in one run share the same
            // ComputeDate.
            var stamp = clock.Stamp();
            var hubsWritten = 0;
            var personsPromoted = 0;
            // Keyed by the ordered (Lo, Hi) pair, the same orientation LoadIcwPairsAsync uses.
            // Each pair collects one entry per shared ancestor, with the generation on each side.
            var pairRows = new Dictionary<(long Lo, long Hi), List<(long AncestorId, int GenLo, int GenHi)>>();
            var promotedByKey = new Dictionary<string, long>();
            // Seq lookup per tree root, used later to find an ancestor's parents at seq*2 and
            // seq*2+1. If two rows share a seq, the later row wins.
            var entriesBySeqByTree = trees.ToDictionary(t => t.TreeRoot, t =>
            {
                var entriesBySeq = new Dictionary<long, AncestorEntry>();
                foreach (var x in t.Entries) entriesBySeq[x.Seq] = x;
                return entriesBySeq;
            });

            foreach (var (key, e) in idx)
            {
                if (e.Trees.Count < 2) continue; // not an ancestor shared across trees

                // Promotion runs before the hub insert because the hub, its members and the
                // Ahnentafel links all reference the promoted relative id.
                var (ancestorId, wasNew) = await PromoteAsync(conn, e.Entry, promotedByGuid, ct);
                if (wasNew) personsPromoted++;
                promotedByKey[key] = ancestorId;

                foreach (var (t, seq) in e.Trees)
                    await LinkAsync(conn, t, seq, ancestorId, ct);

                var members = e.Trees.Keys.ToList();
                // last_insert_rowid returns the id of the hub just inserted on this connection.
                // MinGeneration is the lowest GenerationOf over members, and TopSharedCm is the
                // highest shared cM, with 0 for a root missing from ProfileToRelative.
                var ancestorHubId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    """
                    INSERT INTO AncestorHub (ProfileId, AncestorPersonId, Provider, MemberCount, MinGeneration, TopSharedCm, ComputeDate)
                    VALUES (@profileId, @ancestorId, @Provider, @count, @minGen, @topCm, @stamp);
                    SELECT last_insert_rowid();
                    """,
                    new { profileId, ancestorId, Provider, count = members.Count,
                          minGen = members.Min(m => CommonAncestorFinder.GenerationOf(e.Trees[m])),
                          topCm = members.Max(m => sharedCm.GetValueOrDefault(m)), stamp },
                    cancellationToken: ct));
                hubsWritten++;

                // One member row per tree root holding the ancestor, with that tree's generation
                // and shared cM.
                foreach (var member in members)
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO AncestorHubMember (HubId, PersonId, ViaAncestorPersonId, Generation, SharedCm)
                        VALUES (@hubId, @m, @ancestorId, @gen, @cm)
                        """,
                        new { hubId = ancestorHubId, m = member, ancestorId,
                              gen = CommonAncestorFinder.GenerationOf(e.Trees[member]),
                              cm = sharedCm.GetValueOrDefault(member) },
                        cancellationToken: ct));

                // Pair rows from the seqs -- pairwise only on small hubs.
                if (members.Count <= MaxHubSizeForPairs)
                    for (var i = 0; i < members.Count; i++)
                        for (var j = i + 1; j < members.Count; j++)
                        {
                            // Ordering the pair lets it be looked up directly in the normalized
                            // ICW set and keeps each pair under a single key.
                            var (lo, hi) = members[i] < members[j] ? (members[i], members[j]) : (members[j], members[i]);
                            if (!icw.Contains((lo, hi))) continue;
                            if (!pairRows.TryGetValue((lo, hi), out var rows)) pairRows[(lo, hi)] = rows = new();
                            rows.Add((ancestorId,
                                      CommonAncestorFinder.GenerationOf(e.Trees[lo]),
                                      CommonAncestorFinder.GenerationOf(e.Trees[hi])));
                        }
            }

            // ---- PersonCommonAncestor rows off the hub pairs -----------
            // Per pair, the first ancestor at the smallest generation distance gets IsMrca.
            var pairsWritten = 0;
            var mrcaPairs = 0;
            foreach (var ((lo, hi), rows) in pairRows)
            {
                // The pair's distance to an ancestor is the larger of its two generations. For
                // rows (A,3,4), (B,2,5), (C,4,4) the distances are 4, 5, 4, so minDist is 4.
                var minDist = rows.Min(r => Math.Max(r.GenLo, r.GenHi));
                var anyMrca = false;
                foreach (var (ancestorId, genLo, genHi) in rows)
                {
                    // Only one row per pair is flagged. In the example A is flagged because it
                    // comes first, and C is not, even though it ties. Row order follows the idx
                    // enumeration.
                    var isMrca = !anyMrca && Math.Max(genLo, genHi) == minDist;
                    if (isMrca)
                    {
                        anyMrca = true;
                        mrcaPairs++;
                    }

                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO PersonCommonAncestor
                          (PersonIdA, PersonIdB, AncestorPersonId, Provider, GenerationA, GenerationB, IsMrca, RelationshipLabel, Consistency, ComputeDate)
                        VALUES (@lo, @hi, @ancestorId, @Provider, @genLo, @genHi, @isMrca, NULL, NULL, @stamp)
                        """,
                        new { lo, hi, ancestorId, Provider, genLo, genHi, isMrca = isMrca ? 1 : 0, stamp },
                        cancellationToken: ct));
                    pairsWritten++;
                }
            }

            // ---- derivation: promoted ancestors -> parent relationships ---------
            // Per promoted ancestor and per tree it sits in (seq*2 -> father,
            // seq*2+1 -> mother); an edge is kept only when the parent is promoted too.
            var relationships = new HashSet<(long Child, long Parent, string Type)>();
            // Derivation reuses idx so every tree an ancestor appears in can contribute parent
            // edges, not only the tree of the representative entry.
            foreach (var (key, e) in idx)
            {
                if (!promotedByKey.TryGetValue(key, out var childId)) continue;
                foreach (var (root, seq) in e.Trees)
                {
                    var entriesBySeq = entriesBySeqByTree[root];
                    // Ahnentafel numbering: the person at seq 3 has a father at 6 and a mother at
                    // 7.
                    foreach (var (parentSeq, relType) in new[]
                             {
                                 (seq * 2, "father"),
                                 (seq * 2 + 1, "mother")
                             })
                    {
                        if (!entriesBySeq.TryGetValue(parentSeq, out var parentEntry)) continue;
                        var parentKey = IdentityKey(parentEntry);
                        // An edge is added only when the parent has a key and was promoted in this
                        // run. The HashSet collapses the same edge found through several trees.
                        if (parentKey is not null && promotedByKey.TryGetValue(parentKey, out var parentId))
                            relationships.Add((childId, parentId, relType));
                    }
                }
            }

            // NOT EXISTS keeps reruns from duplicating an edge, but the relationship count still
            // includes edges that were already stored.
            foreach (var (child, parent, type) in relationships)
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO PersonRelationships (PersonId, RelatedPersonId, RelationType, DnaConfirmed, Sources, DateCreated, DateUpdated)
                    SELECT @child, @parent, @type, 0, @Provider, @stamp, @stamp
                    WHERE NOT EXISTS (SELECT 1 FROM PersonRelationships
                        WHERE PersonId=@child AND RelatedPersonId=@parent AND RelationType=@type)
                    """,
                    new { child, parent, type, Provider, stamp },
                    cancellationToken: ct));

            await hubTx.CommitAsync(ct);
            return new CommonAncestorRunResult(
                trees.Count, personsPromoted, hubsWritten, pairsWritten, mrcaPairs, relationships.Count);
        }, ct);

    /// <summary>
    /// Each tree is keyed by the RelativeId its rows belong to. This covers the profile's relatives
    /// plus the relative the profile itself points to.
    /// </summary>
    private static async Task<List<(long TreeRoot, List<AncestorEntry> Entries)>> LoadTreesAsync(
        DbConnection conn, long profileId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT a.RelativeId, a.Seq, a.StdSurname, a.Name, a.BirthYear, a.BirthPlace, a.DeathYear, a.DeathPlace
            FROM Ahnentafels a
            WHERE a.RelativeId IN (SELECT RelativeId FROM ProfileToRelative WHERE ProfileId=@profileId)
               OR a.RelativeId = (SELECT RelativeId FROM Profiles WHERE Id=@profileId)
            """,
            new { profileId }, cancellationToken: ct));

        // Every row is mapped, including ones whose identity key will later be null, because
        // derivation needs to look up parents by seq.
        return rows.GroupBy(r => (long)r.RelativeId).Select(g => (g.Key, g.Select(MapEntry).ToList())).ToList();
    }

    /// <summary>
    /// Returns ICW pairs where both sides are tree roots, as (smaller, larger) ids. Self pairs are
    /// dropped, and the two directions collapse into one entry.
    /// </summary>
    private static async Task<HashSet<(long A, long B)>> LoadIcwPairsAsync(
        DbConnection conn, IReadOnlyCollection<long> matchIds, CancellationToken ct)
    {
        var set = new HashSet<(long, long)>();
        if (matchIds.Count == 0) return set;
        var ids = new HashSet<long>(matchIds);
        // Reads the whole ICWs table and filters in memory against the root id set.
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT RelativeId1, RelativeId2 FROM ICWs", cancellationToken: ct));
        foreach (var r in rows)
        {
            long a = (long)r.RelativeId1, b = (long)r.RelativeId2;
            if (a != b && ids.Contains(a) && ids.Contains(b))
                set.Add(a < b ? (a, b) : (b, a));
        }
        return set;
    }

    private static async Task<Dictionary<long, double>> LoadSharedCmAsync(
        DbConnection conn, long profileId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT RelativeId, DNAShared FROM ProfileToRelative WHERE ProfileId=@profileId",
            new { profileId }, cancellationToken: ct));
        var sharedCm = new Dictionary<long, double>();
        // One value per relative. A later row with the same RelativeId overwrites an earlier one.
        foreach (var r in rows) sharedCm[(long)r.RelativeId] = SqlConvert.Double(r.DNAShared);
        return sharedCm;
    }

    /// <summary>
    /// Seeds promotion from earlier runs so an identity promoted before maps back to the same
    /// relative instead of a new insert.
    /// </summary>
    private static async Task<Dictionary<string, long>> LoadPromotedIndexAsync(DbConnection conn, CancellationToken ct)
    {
        // PersonGuid -> existing relative id of an already promoted ancestor
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT PersonGuid, Id FROM Relatives WHERE IsTreeAncestor=1 AND PersonGuid IS NOT NULL",
            cancellationToken: ct));
        // Guid.ToString produces lowercase, and the case-insensitive comparer lets stored GUIDs in
        // any case still match.
        var promotedByGuid = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
            if (r.PersonGuid is string g)
                promotedByGuid[g] = (long)r.Id;
        return promotedByGuid;
    }

    private static async Task<(long Id, bool IsNew)> PromoteAsync(
        DbConnection conn, AncestorEntry a, Dictionary<string, long> promotedByGuid,
        CancellationToken ct)
    {
        // The null-forgiving operator holds because only idx entries, whose keys are non-null, are
        // promoted. The same key always yields the same GUID, across runs and trees.
        var guid = DeterministicGuid(IdentityKey(a)!);
        // Already promoted (same tree re-run or another tree gave the same identity)?
        if (promotedByGuid.TryGetValue(guid, out var existing))
            return (existing, false);

        // INSERT OR IGNORE lets a conflicting existing row stand. The follow-up SELECT by
        // PersonGuid then returns whichever row holds that GUID. The name falls back to the
        // standardized surname, then to an empty string.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT OR IGNORE INTO Relatives (RelativeName, SurnameList, IsTreeAncestor, PersonGuid, BirthYear, BirthPlace, DeathYear, DeathPlace)
            VALUES (@name, @surname, 1, @guid, @by, @bp, @dy, @dp)
            """,
            new { name = a.Name ?? a.StdSurname ?? "", surname = a.StdSurname, guid,
                  by = a.BirthYear, bp = a.BirthPlace, dy = a.DeathYear, dp = a.DeathPlace },
            cancellationToken: ct));
        var id = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT Id FROM Relatives WHERE PersonGuid=@guid", new { guid }, cancellationToken: ct));
        // Caching the new id means a later key producing the same GUID in this run reports IsNew
        // false and is not counted as promoted again.
        promotedByGuid[guid] = id;
        return (id, true);
    }

    /// <summary>
    /// ownerId receives the tree root. NOT EXISTS makes relinking the same owner, seq and ancestor
    /// a no-op on reruns.
    /// </summary>
    private static async Task LinkAsync(
        DbConnection conn, long ownerId, long seq, long ancestorId, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO AhnentafelPersons (OwnerPersonId, Seq, AncestorPersonId)
            SELECT @ownerId, @seq, @ancestorId
            WHERE NOT EXISTS (SELECT 1 FROM AhnentafelPersons WHERE OwnerPersonId=@ownerId AND Seq=@seq AND AncestorPersonId=@ancestorId)
            """,
            new { ownerId, seq, ancestorId }, cancellationToken: ct));

    /// <summary>
    /// Maps one dynamic Ahnentafel row into an entry. RelativeId is not part of the entry and is
    /// applied by the grouping in LoadTreesAsync.
    /// </summary>
    private static AncestorEntry MapEntry(dynamic r) => new AncestorEntry(
        (long)r.Seq, r.StdSurname as string, r.Name as string,
        SqlConvert.NullableInt(r.BirthYear), r.BirthPlace as string,
        SqlConvert.NullableInt(r.DeathYear), r.DeathPlace as string);

    /// <summary>
    /// Matches people across trees by uppercased standardized surname, birth year and normalized
    /// birth place. For example, surname "smith", born 1850, becomes "SMITH|1850|" followed by
    /// PlaceKey of the birth place.
    /// </summary>
    private static string? IdentityKey(AncestorEntry a)
    {
        if (string.IsNullOrWhiteSpace(a.StdSurname) || a.StdSurname.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || a.BirthYear is null) return null;
        return $"{a.StdSurname.ToUpperInvariant()}|{a.BirthYear}|{CommonAncestorFinder.PlaceKey(a.BirthPlace)}";
    }

    /// <summary>
    /// The 16-byte MD5 digest of the UTF-8 key fills a Guid exactly, giving a stable id string for
    /// each identity key.
    /// </summary>
    private static string DeterministicGuid(string key) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString();
}
