using Dapper;
using System.Runtime.CompilerServices;
using Dormedex.Core;
using Dormedex.Core.Import;
using Dormedex.Data.Merge;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Import;

/// <summary>
/// Imports gathered DNA kits into the SQLite database.
///
/// Whoever uploads a kit is a PROFILE OWNER; their match list is the owner's
/// matches; each match is found among the family's matches by kit key and created
/// if absent; match links and pair-IBD relationships land with the owner as the
/// side they are published under.
/// </summary>
public sealed partial class KitImportWriter
{
    /// <summary>Notified after every kept segment.</summary>
    internal Action<int>? SegmentWritten { get; set; }

    private readonly DormedexDatabase _db;
    private readonly IDormedexClock _clock;

    public KitImportWriter(DormedexDatabase db, IDormedexClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>Sources whose kit keys compare case-insensitively.</summary>
    public static bool KeyIgnoresCase(int source) => source is VendorSource.TwentyThreeAndMe or VendorSource.Ancestry;

    /// <summary>The lookup spelling of a key — upper-cased for the case-insensitive
    /// sources.</summary>
    public static string ComparableKey(int source, string key) =>
        KeyIgnoresCase(source) ? key.ToUpperInvariant() : key;

    /// <summary>
    /// Gives the three spellings a stored key may have. For example "Ab12" gives ("Ab12", "AB12",
    /// "ab12"). For a case-sensitive source all three are the same key, so the lookup is exact.
    /// </summary>
    private static (string Key, string Upper, string Lower) KeyForms(int source, string key) =>
        KeyIgnoresCase(source)
            ? (key, key.ToUpperInvariant(), key.ToLowerInvariant())
            : (key, key, key);

    /// <summary>The RelativeId a kit key already belongs to, or null.</summary>
    public Task<long?> FindOwnerOfKitAsync(int source, string kitKey, CancellationToken ct = default)
    {
        // The join skips keys whose person row no longer exists. If several spellings match, ORDER
        // BY k.Id returns the earliest key's person.
        var (key, upper, lower) = KeyForms(source, kitKey);
        return _db.ReadAsync(conn => conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            SELECT k.RelativeId FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId
            WHERE k.MatchKey IN (@key, @upper, @lower) AND k.MatchSource = @source ORDER BY k.Id LIMIT 1
            """, new { key, upper, lower, source }, cancellationToken: ct)), ct);
    }

    public Task<bool> OwnsProfileAsync(long personId, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM Profiles WHERE RelativeId = @personId",
                new { personId }, cancellationToken: ct)).ConfigureAwait(false) > 0,
            ct);

    /// <summary>
    /// Finds or creates the profile owner for a gathered kit, plus their
    /// profile. A kit already known under any spelling of its key finds its
    /// person there. A name that is still empty or equal to the kit key is
    /// replaced by the kit's name.
    /// </summary>
    public Task<KitOwner> ResolveOwnerAsync(int source, string kitKey, string kitName,
        CancellationToken ct = default)
    {
        // A blank key is rejected here, before any transaction is opened.
        if (string.IsNullOrWhiteSpace(kitKey))
            throw new ArgumentException("A kit key is required.", nameof(kitKey));

        return _db.WriteInTransactionAsync<KitOwner>((conn, _) =>
        {
            var counts = new KitImportCounts();
            long personId = GetOrCreatePerson(conn, source,
                new KitMatch(kitKey, kitName), isProfileOwner: true,
                _clock.ImportDate(), counts);
            // A name that is empty or equal to the key carries no real name, so it must never
            // overwrite anything.
            bool isNameResolved = kitName.Length > 0 && kitName != kitKey;

            if (isNameResolved)
            {
                // The WHERE keeps a name the user already typed. Only an empty name, or one still
                // equal to the kit key, is replaced.
                Execute(conn, """
                    UPDATE Relatives SET RelativeName = $p0
                    WHERE Id = $p1 AND (coalesce(RelativeName, '') = '' OR RelativeName = $p2)
                    """, kitName, personId, kitKey);
            }
            // This is set on every call, so a person first created as an ordinary match becomes a
            // profile owner here.
            Execute(conn, "UPDATE Relatives SET isProfileRelative = 1 WHERE Id = $p0", personId);

            long? profileId = Scalar(conn,
                "SELECT Id FROM Profiles WHERE RelativeId = $p0 ORDER BY Id LIMIT 1", personId);
            if (profileId is null)
            {
                // The new profile goes after the highest ProfileOrder, or gets 1 when there are no
                // profiles yet.
                long order = Scalar(conn, "SELECT coalesce(max(ProfileOrder), 0) + 1 FROM Profiles") ?? 1;
                Execute(conn, """
                    INSERT INTO Profiles (Name, ProfileInitials, ProfileOrder, RelativeId)
                    VALUES ($p0, $p1, $p2, $p3)
                    """, kitName, Initials(kitName), order, personId);
                profileId = Scalar(conn, "SELECT last_insert_rowid()");
            }
            else if (isNameResolved)
            {
                Execute(conn, """
                    UPDATE Profiles SET Name = $p0, ProfileInitials = $p1
                    WHERE Id = $p2 AND (coalesce(Name, '') = '' OR Name = $p3)
                    """, kitName, Initials(kitName), profileId, kitKey);
            }
            // The flag is true only when this call inserted the person, because counts is local to
            // this transaction.
            return Task.FromResult(new KitOwner(personId, profileId!.Value, counts.PersonsInserted > 0));
        }, foreignKeys: true, ct);
    }

    /// <summary>Records a kit key against a person, unless the key is already
    /// known under any spelling.</summary>
    public Task AttachKitAsync(int source, string kitKey, string kitName, long ownerId,
        CancellationToken ct = default)
    {
        return _db.WriteInTransactionAsync<int>((conn, _) =>
        {
            var (key, upper, lower) = KeyForms(source, kitKey);
            // Parameter numbers follow the Bind order: $p1 is the source, $p2 and $p3 are the
            // upper and lower spellings.
            bool hasKey = Scalar(conn,
                "SELECT Id FROM MatchKeys WHERE MatchKey IN ($p0, $p2, $p3) AND MatchSource = $p1 LIMIT 1",
                key, source, upper, lower) is not null;
            if (!hasKey)
            {
                Execute(conn, """
                    INSERT INTO MatchKeys (MatchSource, MatchKey, MatchName, RelativeId, isPrimaryKey)
                    VALUES ($p0, $p1, $p2, $p3, 1)
                    """, source, kitKey, kitName, ownerId);
            }
            return Task.FromResult(0);
        }, foreignKeys: true, ct);
    }
}
