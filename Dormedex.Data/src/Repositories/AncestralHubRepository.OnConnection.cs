/*
 * Reads and writes provider-scoped genealogy links in SQLite through Dapper: ancestor hubs and
 * tree anchors for a kit, common ancestors for a pair of persons, and identity candidates and
 * mappings for persons. Each method runs on a connection the caller already opened. Person GUIDs
 * are first resolved to Relatives row ids with PersonUpsertRepository.ResolveGuidAsync, and a GUID
 * that does not resolve gives false or an empty list rather than an exception. Most statements
 * filter on the class's Provider value. Dapper returns rows as dynamic records, which are cast
 * field by field into the Core model types.
 */
using Dapper;
using Dormedex.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Persistence + read models for ancestral hubs, per-person common ancestors, identity candidates
/// and tree anchors.
/// </summary>
public sealed partial class AncestralHubRepository
{
    // ------------------------------------------------------------------ hubs

    /// <summary>AncestorHub rows for a kit, ordered by member count.</summary>
    public async Task<List<AncestorHub>> GetHubsAsync(SqliteConnection conn, int source, string? kitKey, CancellationToken ct)
    {
        // The subquery finds the profiles whose owning relative has a MatchKeys row with this
        // kitKey and source, and hubs from any of those profiles are returned. A null kitKey
        // matches nothing, because SQL never treats NULL as equal to anything. Rows are sorted
        // with the largest hubs first, then the shallowest MinGeneration, and Id breaks ties so
        // the order stays stable.
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT h.AncestorPersonId, anc.WikiTreeId, anc.RelativeName, anc.BirthYear, anc.DeathYear, anc.Sex,\n       h.MemberCount, h.MinGeneration, h.ComputeDate\nFROM AncestorHub h\nJOIN Relatives anc ON anc.Id = h.AncestorPersonId\nWHERE h.Provider = @Provider AND h.ProfileId IN (SELECT p.Id FROM Profiles p JOIN MatchKeys owner ON owner.RelativeId = p.RelativeId\nWHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source)\nORDER BY h.MemberCount DESC, h.MinGeneration, h.Id", new { source, kitKey, Provider }, cancellationToken: ct)).ConfigureAwait(false);
        // A missing ancestor name becomes an empty string. WikiTreeId is read with an `as` cast,
        // so any non-string value becomes null instead of throwing.
        return rows.Select(h => new AncestorHub
        {
            AncestorPersonId = Convert.ToInt64(h.AncestorPersonId),
            AncestorWikiTreeId = h.WikiTreeId as string,
            AncestorName = h.RelativeName ?? "",
            AncestorBirthYear = (int?)h.BirthYear,
            AncestorDeathYear = (int?)h.DeathYear,
            AncestorSex = (string)h.Sex,
            MemberCount = Convert.ToInt32(h.MemberCount),
            MinGeneration = (int)h.MinGeneration,
            ComputeDate = (string)h.ComputeDate
        }).ToList();
    }

    // --------------------------------------------- per-person common ancestors

    /// <summary>Replaces stored common ancestors for the pair (unordered), promoting each candidate ancestor.</summary>
    public async Task<bool> ReplaceCommonAncestorsAsync(SqliteConnection conn, SqliteTransaction tx, string personGuidA, string personGuidB, IReadOnlyList<SharedAncestor> ancestors, CancellationToken ct)
    {
        // Both GUIDs are resolved before anything is deleted. If either one is unknown, the method
        // returns false and the stored rows stay as they were.
        var pa = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuidA, ct).ConfigureAwait(false);
        var pb = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuidB, ct).ConfigureAwait(false);
        if (!pa.HasValue || !pb.HasValue) { return false; }
        // The delete matches the pair in both orientations, so (A,B) and (B,A) share a single
        // stored set. The new rows are then written in the orientation this call received.
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM PersonCommonAncestor\nWHERE Provider = @Provider AND ((PersonIdA = @a AND PersonIdB = @b) OR (PersonIdA = @b AND PersonIdB = @a))", new { a = pa, b = pb, Provider }, cancellationToken: ct)).ConfigureAwait(false);
        // A single timestamp is taken, so every row written in this call has the same ComputeDate.
        var now = clock.Stamp();
        foreach (var anc in ancestors)
        {
            // Ancestors with a blank WikiTreeId are skipped and produce no row. An empty or
            // all-blank list still clears the pair and returns true.
            if (string.IsNullOrWhiteSpace(anc.WikiTreeId)) continue;
            // PromoteAsync receives the ancestor's identity and dates. The id it returns is stored
            // as AncestorPersonId.
            var ancestorPersonId = await PromoteAsync(conn, anc.WikiTreeId, anc.Name, anc.BirthYear, anc.DeathYear, null, ct).ConfigureAwait(false);
            // IsMrca is stored as an integer, 1 or 0. GenerationA and GenerationB are stored as
            // given, so they refer to this call's A and B.
            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO PersonCommonAncestor (PersonIdA, PersonIdB, AncestorPersonId, Provider, GenerationA, GenerationB, IsMrca, ComputeDate)\nVALUES (@a, @b, @ancestor, @Provider, @GenerationA, @GenerationB, @mrca, @now)", new
            {
                a = pa,
                b = pb,
                ancestor = ancestorPersonId,
                Provider,
                anc.GenerationA,
                anc.GenerationB,
                mrca = anc.IsMrca ? 1 : 0,
                now,
            }, cancellationToken: ct)).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>Common ancestors for a pair (unordered), most recent generations first.</summary>
    public async Task<List<SharedAncestor>> GetCommonAncestorsAsync(SqliteConnection conn, string personGuid, string? otherGuid, CancellationToken ct)
    {
        // A null otherGuid means "every partner of personGuid", and pb then stays null.
        var pa = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
        var pb = otherGuid is null ? null : await PersonUpsertRepository.ResolveGuidAsync(conn, otherGuid, ct).ConfigureAwait(false);
        // If otherGuid is given but does not resolve, the result is empty. It does not fall back
        // to listing all partners.
        if (!pa.HasValue || (otherGuid is not null && !pb.HasValue)) return new List<SharedAncestor>();
        // When @b is null, any row with the person on either side matches. GenerationA refers to
        // the stored PersonIdA, which may be the other person, so callers use GuidA and GuidB to
        // tell the orientation.
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT pa.PersonGuid AS GuidA, pb.PersonGuid AS GuidB, anc.WikiTreeId, anc.RelativeName, anc.BirthYear, anc.DeathYear,\n       c.GenerationA, c.GenerationB, c.IsMrca, c.ComputeDate\nFROM PersonCommonAncestor c\nJOIN Relatives pa ON pa.Id = c.PersonIdA\nJOIN Relatives pb ON pb.Id = c.PersonIdB\nJOIN Relatives anc ON anc.Id = c.AncestorPersonId\nWHERE c.Provider = @Provider\n  AND ((c.PersonIdA = @a AND (@b IS NULL OR c.PersonIdB = @b)) OR (c.PersonIdB = @a AND (@b IS NULL OR c.PersonIdA = @b)))\nORDER BY c.GenerationA, anc.RelativeName, c.Id", new { a = pa, b = pb, Provider }, cancellationToken: ct)).ConfigureAwait(false);
        // The stored integer flag is turned back into a bool. Only the value 1 counts as true.
        return rows.Select(r => new SharedAncestor
        {
            GuidA = (string)r.GuidA,
            GuidB = (string)r.GuidB,
            WikiTreeId = (string)r.WikiTreeId,
            Name = r.RelativeName ?? "",
            BirthYear = (int?)r.BirthYear,
            DeathYear = (int?)r.DeathYear,
            GenerationA = Convert.ToInt32(r.GenerationA),
            GenerationB = Convert.ToInt32(r.GenerationB),
            IsMrca = Convert.ToInt32(r.IsMrca) == 1,
            ComputeDate = (string)r.ComputeDate
        }).ToList();
    }

    // ------------------------------------------- identity candidates

    /// <summary>Stored identity candidates for a person, best confidence first.</summary>
    public async Task<List<IdentityCandidate>> GetIdentityCandidatesAsync(SqliteConnection conn, string personGuid, CancellationToken ct)
    {
        var person = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
        // An unknown GUID returns an empty list without running the query.
        if (!person.HasValue) return new List<IdentityCandidate>();
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT c.Id, r.PersonGuid, c.ExternalId, c.ExternalNumericId, c.Confidence, c.MatchReason, c.Status, c.ComputeDate\nFROM PersonIdentityCandidate c JOIN Relatives r ON r.Id = c.PersonId\nWHERE c.PersonId = @person AND c.Provider = @Provider\nORDER BY c.Confidence DESC, c.Id", new { person, Provider }, cancellationToken: ct)).ConfigureAwait(false);
        // ExternalSource is never read from the table. It is always set to the WikiTree constant.
        return rows.Select(r => new IdentityCandidate
        {
            Id = Convert.ToInt64(r.Id),
            PersonGuid = (string)r.PersonGuid,
            ExternalSource = IdentityConstants.WikiTree,
            ExternalId = (string)r.ExternalId,
            ExternalNumericId = (int?)r.ExternalNumericId,
            Confidence = (int)r.Confidence,
            MatchReason = (string?)r.MatchReason,
            Status = (string)r.Status,
            ComputeDate = (string)r.ComputeDate
        }).ToList();
    }

    /// <summary>Identity mapping rows in a request set, with candidate summaries and promoted state.</summary>
    public async Task<List<IdentityMapping>> GetIdentityMappingsAsync(SqliteConnection conn, IReadOnlyCollection<string>? alsoGuids, CancellationToken ct)
    {
        // A person with a GUID is listed if they have a candidate for Provider, appear in
        // alsoGuids, or have a non-empty WikiTreeId that no anchor, hub or common-ancestor row
        // uses as an ancestor. The four Top subqueries share the order Confidence DESC then Id, so
        // they describe the same candidate row. Dapper expands @also into one parameter per
        // element, and only the first 900 GUIDs are bound. A null set becomes an empty array.
        // Names are sorted without case and ignoring leading spaces.
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT r.PersonGuid, coalesce(r.RelativeName, '') AS Name, r.BirthDate, r.BirthYear, r.DeathDate, r.DeathYear, r.WikiTreeId,\n       (SELECT COUNT(*) FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider) AS Candidates,\n       (SELECT COUNT(*) FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider AND c.Status = @Suggested) AS SuggestedCount,\n       (SELECT COUNT(*) FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider AND c.Status = @Rejected) AS RejectedCount,\n       (SELECT c.ExternalId FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider ORDER BY c.Confidence DESC, c.Id LIMIT 1) AS TopId, (SELECT c.Confidence FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider ORDER BY c.Confidence DESC, c.Id LIMIT 1) AS TopConfidence,\n       (SELECT c.MatchReason FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider ORDER BY c.Confidence DESC, c.Id LIMIT 1) AS TopReason, (SELECT c.Status FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider ORDER BY c.Confidence DESC, c.Id LIMIT 1) AS TopStatus\nFROM Relatives r\nWHERE r.PersonGuid IS NOT NULL\n  AND (EXISTS (SELECT 1 FROM PersonIdentityCandidate c WHERE c.PersonId = r.Id AND c.Provider = @Provider)\n       OR r.PersonGuid IN @also\n       OR (coalesce(r.WikiTreeId, '') <> '' AND NOT (EXISTS (SELECT 1 FROM PersonTreeAnchor x WHERE x.AncestorPersonId = r.Id)\n OR EXISTS (SELECT 1 FROM AncestorHub x WHERE x.AncestorPersonId = r.Id)\n OR EXISTS (SELECT 1 FROM PersonCommonAncestor x WHERE x.AncestorPersonId = r.Id))))\nORDER BY ltrim(r.RelativeName) COLLATE NOCASE", new { Provider, Suggested = IdentityConstants.Status.Suggested, Rejected = IdentityConstants.Status.Rejected, also = (alsoGuids ?? Array.Empty<string>()).Take(900).ToArray() }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r =>
        {
            // These two counts are read once because both Promoted and RecommendedStatus depend on
            // them.
            int candidateCount = Convert.ToInt32(r.Candidates);
            int suggestedCount = Convert.ToInt32(r.SuggestedCount);
            // RecommendedStatus is chosen in this order: the policy's result, then the top
            // candidate's Status, then a rule based on the count. Under that rule, more than one
            // candidate gives RequiresReview, exactly one gives Unresolved and zero gives
            // NotFound. For example, with no candidates and a null policy result, TopStatus is
            // null and the result is NotFound. Promoted is true when a WikiTreeId is already set
            // or when the policy returns a status.
            return new IdentityMapping
            {
                PersonGuid = (string)r.PersonGuid,
                Name = r.Name ?? "",
                BirthDate = (string?)r.BirthDate,
                BirthYear = (int?)r.BirthYear,
                DeathDate = (string?)r.DeathDate,
                DeathYear = (int?)r.DeathYear,
                CurrentWikiTreeId = (string?)r.WikiTreeId,
                CandidateCount = candidateCount,
                SuggestedCount = suggestedCount,
                RejectedCount = Convert.ToInt32(r.RejectedCount),
                TopExternalId = (string?)r.TopId,
                TopConfidence = (int?)r.TopConfidence,
                TopReason = (string?)r.TopReason,
                Promoted = ((string?)r.WikiTreeId) != null || IdentityMappingPolicy.ShouldAutomaticallyPromote(candidateCount, suggestedCount, "") is not null,
                RecommendedStatus = IdentityMappingPolicy.ShouldAutomaticallyPromote(candidateCount, suggestedCount, "") ?? (string?)r.TopStatus ?? ((candidateCount > 1) ? IdentityConstants.Status.RequiresReview : ((candidateCount == 1) ? IdentityConstants.Status.Unresolved : IdentityConstants.Status.NotFound))
            };
        }).ToList();
    }

    // ---------------------------------------------------------------- tree anchors

    /// <summary>Current-provider anchors for a kit.</summary>
    public async Task<List<TreeAnchor>> GetTreeAnchorsAsync(SqliteConnection conn, int source, string? kitKey, CancellationToken ct)
    {
        // Anchors are collected for every relative linked through ProfileToRelative to the kit
        // owner's profiles. The MatchKeys join supplies each person's key for this source, so a
        // person with several keys there appears once per key. The LEFT JOIN keeps anchors that
        // have no ancestor row, and their WikiTreeId comes back null.
        var rows = await conn.QueryAsync(new CommandDefinition("SELECT k.MatchKey, anc.WikiTreeId, a.TreeName, a.Depth, a.Confidence, a.TreeHash, a.ComputeDate\nFROM PersonTreeAnchor a\nJOIN MatchKeys k ON k.RelativeId = a.PersonId AND k.MatchSource = @source\nLEFT JOIN Relatives anc ON anc.Id = a.AncestorPersonId\nWHERE a.Provider = @Provider\n  AND a.PersonId IN (SELECT ptr.RelativeId FROM ProfileToRelative ptr WHERE ptr.ProfileId IN (SELECT p.Id FROM Profiles p JOIN MatchKeys owner ON owner.RelativeId = p.RelativeId\nWHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source))\nORDER BY k.MatchKey, a.Depth, a.Id", new { source, kitKey, Provider }, cancellationToken: ct)).ConfigureAwait(false);
        // Convert.ToInt32 requires the stored MatchKey to be numeric. Text that is not a number
        // throws a FormatException.
        return rows.Select(r => new TreeAnchor
        {
            MatchKey = Convert.ToInt32(r.MatchKey),
            AncestorWikiTreeId = (string?)r.WikiTreeId,
            TreeName = (string?)r.TreeName,
            Depth = Convert.ToInt32(r.Depth),
            Confidence = (int)r.Confidence,
            TreeHash = (string?)r.TreeHash,
            ComputeDate = (string?)r.ComputeDate
        }).ToList();
    }
}
