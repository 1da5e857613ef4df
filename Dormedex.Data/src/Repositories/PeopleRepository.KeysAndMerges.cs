/*
 * Manages the match keys attached to people: it reads them, attaches or removes them, promotes a
 * person to a profile-owning member, and lists the merge records behind a person or key. Most
 * reads project MatchKeys joined to Relatives into the same KeyRow shape, with an OwnsProfile flag
 * computed from Profiles, and map each row through ToKey or ToKeyOrNull. Person-based methods
 * first turn the caller's guid into the internal row id with ResolveGuidAsync. Writes run inside
 * db.WriteInTransactionAsync, so a check that refuses a change and the change it guards happen in
 * the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>Kit-centric person management — keys, tree-bound people, merges.</summary>
public sealed partial class PeopleRepository
{
    /// <summary>Every key on one person, with the person's name and profile ownership.</summary>
    public Task<List<PersonKey>> GetKeysAsync(string personGuid, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // A guid that no longer resolves yields an empty list rather than an error.
            long? id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id == null) return new List<PersonKey>();
            const string Sql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE k.RelativeId = @id ORDER BY k.Id
""";
            // Rows come back in key Id order, so the oldest key on the person is listed first.
            var rows = await conn.QueryAsync<KeyRow>(new CommandDefinition(Sql, new { id }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(ToKey).ToList();
        }, ct);

    /// <summary>All kit-owner people (a kit key on a profile-owning person), with their key, for the re-push set.</summary>
    public Task<List<PersonKey>> GetOwnerKeysAsync(CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // Every key held by a person who has at least one Profiles row is returned, not just
            // one key per owner, so an owner with two keys appears twice.
            const string Sql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) ORDER BY k.Id
""";
            var rows = await conn.QueryAsync<KeyRow>(new CommandDefinition(Sql, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(ToKey).ToList();
        }, ct);

    /// <summary>The key with this identity, or null — the add-a-person duplicate guard.</summary>
    public Task<PersonKey?> FindKeyAsync(int source, string key, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // The identity of a key is the pair of source and key text, so the same key string
            // under another source does not match.
            const string Sql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE k.MatchKey = @key AND k.MatchSource = @source ORDER BY k.Id
""";
            // With ORDER BY k.Id, the oldest matching row wins if more than one exists; no row
            // gives null.
            var row = await conn.QueryFirstOrDefaultAsync<KeyRow>(new CommandDefinition(Sql, new { key, source }, cancellationToken: ct)).ConfigureAwait(false);
            return ToKeyOrNull(row);
        }, ct);

    /// <summary>One key on whichever person owns it, or null.</summary>
    public Task<PersonKey?> GetKeyAsync(long keyId, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // Looks up by the MatchKeys row id alone, whichever person currently carries it.
            const string Sql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE k.Id = @keyId
""";
            var row = await conn.QueryFirstOrDefaultAsync<KeyRow>(new CommandDefinition(Sql, new { keyId }, cancellationToken: ct)).ConfigureAwait(false);
            return ToKeyOrNull(row);
        }, ct);

    /// <summary>Attach an identity to ANY person — how you assert who a name-only person is.
    /// If the person was an ancestor, they burst into view. Primary, so the stripe prints the avatar.</summary>
    public Task<bool> AttachKeyAsync(string personGuid, int source, string key, string name, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            // Runs inside the write transaction, so the person cannot vanish between this lookup
            // and the insert below.
            long? id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id == null) throw new InvalidOperationException("That person no longer exists.");
            const string Sql = """
SELECT COUNT(*) FROM MatchKeys WHERE MatchKey = @key AND MatchSource = @source
""";
            // Any existing row with this source and key refuses the attach, even when it already
            // sits on this same person; the caller sees false, not an exception.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(Sql, new { key, source }, cancellationToken: ct)).ConfigureAwait(false) > 0)
                return false;   // already on a person — the UNIQUE key can't move without a merge
            // Both statements go in one command: the new key is marked primary and the person
            // stops being a tree ancestor in the same step.
            const string Ins = """
INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
VALUES (@source, @key, @name, @id, 1);
UPDATE Relatives SET IsTreeAncestor = 0 WHERE Id = @id;
""";
            await conn.ExecuteAsync(new CommandDefinition(Ins, new { source, key, name, id }, cancellationToken: ct)).ConfigureAwait(false);
            return true;
        }, true, ct);

    /// <summary>Make ANY kit person a profile-owning member, the kit becoming its owner key.
    /// A kit carried by another person is refused; a kit no person carries yet attaches first; a
    /// person without a profile gets one.</summary>
    public Task<bool> MakeKitOwnerAsync(string personGuid, int source, string kitKey, string kitName, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            // A missing person throws, while a kit held by someone else only returns false, so
            // callers must handle both outcomes.
            long? id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id == null) throw new InvalidOperationException("That person no longer exists.");
            // Finds who, if anyone, already carries this kit; the lowest key Id decides if there
            // are several.
            const string CarrierSql = "SELECT RelativeId FROM MatchKeys WHERE MatchKey = @kitKey AND MatchSource = @source ORDER BY Id LIMIT 1";
            long? carrier = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(CarrierSql, new { kitKey, source }, cancellationToken: ct)).ConfigureAwait(false);
            // Three cases follow: another person carries the kit and the call refuses; nobody
            // carries it and it is attached here; this person already carries it and nothing is
            // inserted.
            if (carrier.HasValue && carrier.Value != id.Value)
                return false;   // the kit is another person's key — the UNIQUE key can't move without a merge
            if (!carrier.HasValue)
            {
                const string Attach = """
INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
VALUES (@source, @kitKey, @kitName, @id, 1)
""";
                await conn.ExecuteAsync(new CommandDefinition(Attach, new { source, kitKey, kitName, id }, cancellationToken: ct)).ConfigureAwait(false);
            }
            // Runs for both the attached and the already-carried case, making the person a profile
            // relative and no longer a tree ancestor.
            const string MarkOwner = "UPDATE Relatives SET isProfileRelative = 1, IsTreeAncestor = 0 WHERE Id = @id";
            await conn.ExecuteAsync(new CommandDefinition(MarkOwner, new { id }, cancellationToken: ct)).ConfigureAwait(false);
            const string HasProfile = "SELECT COUNT(*) FROM Profiles WHERE RelativeId = @id";
            // A person who already has a profile keeps it; only a profile-less person gets a new
            // one.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(HasProfile, new { id }, cancellationToken: ct)).ConfigureAwait(false) == 0)
            {
                const string Name = "SELECT RelativeName FROM Relatives WHERE Id = @id";
                // The profile name falls back in order from the stored RelativeName to the kit
                // name to the raw kit key.
                string name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(Name, new { id }, cancellationToken: ct)).ConfigureAwait(false) ?? kitName ?? kitKey;
                // The new profile goes last: with existing ProfileOrder values 1, 2 and 5 it gets
                // 6, and in an empty table it gets 1.
                const string Ins = """
INSERT INTO Profiles (Name, ProfileInitials, ProfileOrder, RelativeId)
VALUES (@name, @initials, (SELECT coalesce(max(ProfileOrder), 0) + 1 FROM Profiles), @id)
""";
                await conn.ExecuteAsync(new CommandDefinition(Ins, new { name, initials = Initials(name), id }, cancellationToken: ct)).ConfigureAwait(false);
            }
            return true;
        }, true, ct);

    /// <summary>Every word's first letter, capped to two — the NewProfileVM initials convention.</summary>
    private static string Initials(string name)
    {
        // Splits on spaces only and skips words whose first character is not a letter;
        // RemoveEmptyEntries guarantees part[0] exists.
        var letters = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(part => char.IsLetter(part[0])).Select(part => char.ToUpperInvariant(part[0])).ToArray();
        // Keeps the first and last letters: "ann marie lee" gives A, M, L and returns "AL"; "ann"
        // returns "A"; "42 7" returns "".
        return letters.Length switch
        {
            0 => "",
            1 => letters[0].ToString(),
            _ => $"{letters[0]}{letters[^1]}",
        };
    }

    /// <summary>Remove a key that was never pushed and has no ICW on its source. If that
    /// leaves the person keyless, an unlinked profile goes too and the person falls back to a tree
    /// ancestor.</summary>
    public Task<bool> DetachUnpushedKitAsync(long keyId, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            const string KeySql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE k.Id = @keyId
""";
            // The key is read first because its source, key text and person are needed for the
            // checks that follow.
            var key = await conn.QuerySingleOrDefaultAsync<KeyRow>(new CommandDefinition(KeySql, new { keyId }, cancellationToken: ct)).ConfigureAwait(false);
            if (key == null) return false;
            // Push state is matched on source and kit key, so any push record for this identity
            // blocks the detach.
            const string Pushed = "SELECT COUNT(*) FROM DGC_PushState WHERE MatchSource = @Source AND KitKey = @Key";
            long pushed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(Pushed, new { key.Source, key.Key }, cancellationToken: ct)).ConfigureAwait(false);
            // The ICW check is per person and source, not per key: any ICW involving this person
            // on the same source blocks removal.
            const string Icw = "SELECT COUNT(*) FROM ICWs WHERE MatchSource = @Source AND (RelativeId1 = @PersonId OR RelativeId2 = @PersonId)";
            long icw = await conn.ExecuteScalarAsync<long>(new CommandDefinition(Icw, new { key.Source, key.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
            if (pushed > 0 || icw > 0) return false;   // never detach pushed identity or leave a dangling edge
            // Deleted before counting the person's remaining keys, so the count below excludes
            // this key.
            const string Del = "DELETE FROM MatchKeys WHERE Id = @keyId";
            await conn.ExecuteAsync(new CommandDefinition(Del, new { keyId }, cancellationToken: ct)).ConfigureAwait(false);
            const string Remaining = "SELECT COUNT(*) FROM MatchKeys WHERE RelativeId = @PersonId";
            // Only a person left with zero keys has profiles cleaned up; a person with other keys
            // keeps everything.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(Remaining, new { key.PersonId }, cancellationToken: ct)).ConfigureAwait(false) == 0)
            {
                // Only profiles with no ProfileToRelative or ProfileToMatches rows are deleted; a
                // linked profile survives and keeps the person an owner.
                const string Gone = """
DELETE FROM Profiles WHERE RelativeId = @PersonId
  AND NOT EXISTS (SELECT 1 FROM ProfileToRelative x WHERE x.ProfileId = Profiles.Id)
  AND NOT EXISTS (SELECT 1 FROM ProfileToMatches x WHERE x.ProfileId = Profiles.Id)
""";
                // The person is flagged back only if at least one profile was actually removed.
                if (await conn.ExecuteAsync(new CommandDefinition(Gone, new { key.PersonId }, cancellationToken: ct)).ConfigureAwait(false) > 0)
                {
                    // The NOT EXISTS guard leaves the flags alone if the person still has another
                    // profile, for example a linked one that was spared above.
                    const string Flag = """
UPDATE Relatives SET isProfileRelative = 0, IsTreeAncestor = 1 WHERE Id = @PersonId
  AND NOT EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = @PersonId)
""";
                    await conn.ExecuteAsync(new CommandDefinition(Flag, new { key.PersonId }, cancellationToken: ct)).ConfigureAwait(false);
                }
            }
            // Returns true whenever the key was deleted, whether or not profile cleanup happened.
            return true;
        }, true, ct);

    /// <summary>Tree-bound people: non-owners with a source link, plus (when <paramref name="explicitOnly"/>
    /// is false) non-owners with a declared father, mother or parent relationship.</summary>
    public Task<List<PersonKey>> GetTreeBoundKeysAsync(bool explicitOnly, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // Excludes profile owners, then keeps people with a source link, or, when the flag is
            // 0, people with a parent-type relationship; lower() makes the relation match
            // case-insensitive.
            const string Sql = """
SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
       r.RelativeName AS PersonName
FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE NOT EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id)
   AND (EXISTS (SELECT 1 FROM DGC_PersonSourceLink l WHERE l.PersonGuid = r.PersonGuid)
        OR (@explicitOnly = 0 AND EXISTS (SELECT 1 FROM PersonRelationships pr WHERE pr.PersonId = r.Id
                    AND lower(pr.RelationType) IN ('father', 'mother', 'parent'))))
 ORDER BY k.Id
""";
            // The bool is passed as 1 or 0 so it compares with the integer literal in the SQL.
            var rows = await conn.QueryAsync<KeyRow>(new CommandDefinition(Sql, new { explicitOnly = explicitOnly ? 1 : 0 }, cancellationToken: ct)).ConfigureAwait(false);
            return rows.Select(ToKey).ToList();
        }, ct);

    /// <summary>Remove a never-pushed key. A person's last key only goes when no profile,
    /// profile link or ICW holds that person; a person left keyless falls back to a tree ancestor.</summary>
    public Task<bool> RemoveUnusedKeyAsync(long keyId, CancellationToken ct = default) =>
        db.WriteInTransactionAsync(async (conn, _) =>
        {
            // The person id is captured before the delete so the fallback below can still reach
            // the person after the key row is gone.
            const string PersonSql = "SELECT RelativeId FROM MatchKeys WHERE Id = @keyId";
            long? personId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(PersonSql, new { keyId }, cancellationToken: ct)).ConfigureAwait(false);
            if (personId == null) return false;
            // All the guards live in the DELETE itself, so a refused removal simply deletes zero
            // rows. A person with two keys loses this one freely if it was never pushed; a
            // person's only key goes only if no profile link, ICW or profile refers to them.
            const string Del = """
DELETE FROM MatchKeys WHERE Id = @keyId
  AND NOT EXISTS (SELECT 1 FROM DGC_PushState s
                  WHERE s.MatchSource = MatchKeys.MatchSource AND s.KitKey = MatchKeys.MatchKey)
  AND ((SELECT COUNT(*) FROM MatchKeys o WHERE o.RelativeId = MatchKeys.RelativeId) > 1
       OR (NOT EXISTS (SELECT 1 FROM ProfileToRelative x WHERE x.RelativeId = MatchKeys.RelativeId)
           AND NOT EXISTS (SELECT 1 FROM ICWs x WHERE x.RelativeId1 = MatchKeys.RelativeId
                                                  OR x.RelativeId2 = MatchKeys.RelativeId)
           AND NOT EXISTS (SELECT 1 FROM Profiles x WHERE x.RelativeId = MatchKeys.RelativeId)))
""";
            // The affected row count doubles as the result: 1 means removed, 0 means a guard
            // refused.
            bool removed = await conn.ExecuteAsync(new CommandDefinition(Del, new { keyId }, cancellationToken: ct)).ConfigureAwait(false) > 0;
            if (removed)
            {
                // Only a person who is now keyless becomes a tree ancestor again; one who still
                // has keys is unchanged.
                const string Fallback = """
UPDATE Relatives SET IsTreeAncestor = 1 WHERE Id = @personId
  AND NOT EXISTS (SELECT 1 FROM MatchKeys k WHERE k.RelativeId = @personId)
""";
                await conn.ExecuteAsync(new CommandDefinition(Fallback, new { personId }, cancellationToken: ct)).ConfigureAwait(false);
            }
            return removed;
        }, true, ct);

    /// <summary>The transaction that created this key's person row, or null for keys that always existed.</summary>
    public Task<long?> FindMergeThatBroughtKeyAsync(long keyId, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // An unknown key id reads as 0 here, and 0 is treated as no person.
            const string PersonSql = "SELECT RelativeId FROM MatchKeys WHERE Id = @keyId";
            long personId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(PersonSql, new { keyId }, cancellationToken: ct)).ConfigureAwait(false);
            if (personId == 0) return null;
            // Most recent first: a person born twice belongs to its most recent birth.
            const string Sql = "SELECT MergeSource FROM MergeProvenance WHERE MergedPersonId = @personId ORDER BY Id DESC";
            // A person with no MergeProvenance row yields null, meaning no merge created it.
            return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(Sql, new { personId }, cancellationToken: ct)).ConfigureAwait(false);
        }, ct);

    /// <summary>The merges this person was the most recent survivor of, newest first — the undo
    /// affordance's list. Undone merges are filtered out so an undone merge stops
    /// offering another Undo.</summary>
    public Task<List<MergeRecord>> GetMergeHistoryAsync(string personGuid, CancellationToken ct = default) =>
        db.ReadAsync(async conn =>
        {
            // An unresolvable guid yields an empty history rather than an error.
            long? id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
            if (id == null) return new List<MergeRecord>();
            // Rows marked undone are skipped, and a null IsUndone counts as not undone through
            // coalesce.
            const string Sql = """
SELECT Id, MergedSnapshot AS Snapshot, MergedDate AS Date, Method FROM MergeProvenance
WHERE SurvivorPersonId = @id AND coalesce(IsUndone, 0) = 0 ORDER BY Id DESC
""";
            var rows = await conn.QueryAsync<(long Id, string Snapshot, string Date, string Method)>(new CommandDefinition(Sql, new { id }, cancellationToken: ct)).ConfigureAwait(false);
            var list = new List<MergeRecord>();
            // Each row's JSON snapshot is parsed for a display name and for whether a person
            // object was captured.
            foreach (var (mergeId, snapshot, date, method) in rows)
            {
                string name = "";
                bool hadProfile = false;
                // An empty or null snapshot leaves the name blank and hadProfile false.
                if (!string.IsNullOrEmpty(snapshot))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(snapshot);
                    var root = doc.RootElement;
                    // hadProfile is true only when the snapshot has a "person" property that is a
                    // JSON object.
                    hadProfile = root.TryGetProperty("person", out var person) && person.ValueKind == System.Text.Json.JsonValueKind.Object;
                    // RelativeName inside the person object takes priority as the display name.
                    if (hadProfile && person.TryGetProperty("RelativeName", out var nm) && nm.ValueKind == System.Text.Json.JsonValueKind.String)
                        name = nm.GetString() ?? "";
                    // "mergedName" at the root is used only when the person object gave no name.
                    if (name.Length == 0 && root.TryGetProperty("mergedName", out var mn) && mn.ValueKind == System.Text.Json.JsonValueKind.String)
                        name = mn.GetString() ?? "";
                }
                // A null Method column becomes an empty string, so records always carry non-null
                // text.
                list.Add(new MergeRecord(mergeId, name, date, method ?? "", hadProfile));
            }
            return list;
        }, ct);
}
