/*
 * Writes one gathered kit into the database in four stages that must run in this order: matches,
 * pair rows among the kit's matches, segments, then family trees. The matches stage finds or
 * creates each matched person and fills personByKey, the map from kit key to person id. Every
 * later stage resolves keys through that map and skips keys not found there. Each stage opens its
 * own write transactions, most of them one per chunk, so chunks already written stay committed if
 * a later chunk stops. Segments are replaced wholesale for the owner and source, and user
 * assignments on their links are carried over by segment identity.
 */
using Dormedex.Data.Merge;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Import;

public sealed partial class KitImportWriter
{
    /// <summary>
    /// Matches per write transaction; each chunk commits before the next one starts.
    /// </summary>
    private const int MatchChunk = 500;
    /// <summary>
    /// Pair rows per write transaction; the segment loop also uses this value as its
    /// cancellation-check interval.
    /// </summary>
    private const int PairChunk = 2000;
    /// <summary>
    /// Tree groups (one per matched person) per write transaction.
    /// </summary>
    private const int TreeChunk = 200;

    /// <summary>
    /// Imports one gathered kit into the working database as that kit's profile owner.
    /// </summary>
    public async Task<KitImportCounts> ImportAsync(KitImport kit, CancellationToken ct = default)
    {
        // One counter set is shared by every stage and returned to the caller.
        var counts = new KitImportCounts();
        // Both stamps are taken once, so every row written by this import carries the same values:
        // dateAdded goes to ICWs and Matches rows, and importDate to a person's StatusDate.
        string dateAdded = _clock.Stamp();
        string importDate = _clock.ImportDate();
        // The comparer follows KeyIgnoresCase, so for those sources "abc" and "ABC" resolve to one
        // person. ImportTreesAsync reuses this comparer to group trees.
        var personByKey = new Dictionary<string, long>(
            KeyIgnoresCase(kit.Source) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        // Runs first so that a late source has its Sources row before anything is filed under its
        // code. The segment stage later reads DivideBasePairs from that row.
        await EnsureSourceRowAsync(kit.Source, ct).ConfigureAwait(false);
        // Must precede the other stages, because it is the only one that fills personByKey.
        await ImportMatchesAsync(kit, counts, personByKey, dateAdded, importDate, ct).ConfigureAwait(false);
        await ImportIcwPairsAsync(kit, counts, personByKey, dateAdded, ct).ConfigureAwait(false);
        await ImportSegmentsAsync(kit, counts, personByKey, dateAdded, ct).ConfigureAwait(false);
        await ImportTreesAsync(kit, counts, personByKey, ct).ConfigureAwait(false);
        return counts;
    }

    /// <summary>Matches: find-or-create persons, match links, relationships.
    /// Per chunk, committed before the next.</summary>
    private async Task ImportMatchesAsync(KitImport kit, KitImportCounts counts,
        Dictionary<string, long> personByKey, string dateAdded, string importDate, CancellationToken ct)
    {
        // Preloads the owner's existing pair rows for this source, keyed by the other person, so
        // each match can choose insert or update without a query. The map is updated as rows are
        // written, so a person who appears twice in the kit updates the row instead of inserting a
        // second one.
        var ownerIcw = await _db.ReadAsync(async conn =>
        {
            var map = new Dictionary<long, (long id, double cM, long segs, double largest)>();
            foreach (var row in await SqlRows.QueryAsync(conn,
                "SELECT * FROM ICWs WHERE MatchSource = $p0 AND (RelativeId1 = $p1 OR RelativeId2 = $p1)",
                ct, kit.Source, kit.OwnerId).ConfigureAwait(false))
            {
                long id1 = SqlConvert.Long(row["RelativeId1"]);
                // Rows may hold the owner on either side, so the key is whichever id is not the
                // owner.
                long other = id1 == kit.OwnerId ? SqlConvert.Long(row["RelativeId2"]) : id1;
                // If several rows exist for the same person, the last one read wins.
                map[other] = (SqlConvert.Long(row["Id"]), SqlConvert.Double(row["cMs"]),
                    SqlConvert.Long(row["NumSegments"]), SqlConvert.Double(row["LargestSegment"]));
            }
            return map;
        }, ct).ConfigureAwait(false);

        foreach (var chunk in kit.Matches.Chunk(MatchChunk))
        {
            ct.ThrowIfCancellationRequested();
            // Statements are prepared once per transaction and rebound for each match.
            await _db.WriteInTransactionAsync<int>((conn, _) =>
            {
                // Uses the earliest existing link between the owner's profile and this person.
                using var byOwner = Prepare(conn, """
                    SELECT Id, Side FROM ProfileToRelative WHERE ProfileId = $p0 AND RelativeId = $p1 ORDER BY Id LIMIT 1
                    """, 2);
                using var insLink = Prepare(conn, """
                    INSERT INTO ProfileToRelative (ProfileId, RelativeId, DNAShared, LargestSegment, Segments, Side,
                                                   Relationship, MRCANote)
                    VALUES ($p0, $p1, $p2, $p3, $p4, $p5, nullif($p6, ''), nullif($p7, ''))
                    """, 8);
                // The DNA figures are always overwritten. Side is replaced only when it is empty
                // or '?', and Relationship and MRCANote are filled only when empty. Note that $p4
                // is the row Id, which matches the binding order below.
                using var upLink = Prepare(conn, """
                    UPDATE ProfileToRelative SET DNAShared = $p0, LargestSegment = $p1, Segments = $p2,
                        Side = CASE WHEN coalesce(Side, '') IN ('', '?') THEN $p3 ELSE Side END,
                        Relationship = CASE WHEN coalesce(Relationship, '') = '' THEN nullif($p5, '') ELSE Relationship END,
                        MRCANote = CASE WHEN coalesce(MRCANote, '') = '' THEN nullif($p6, '') ELSE MRCANote END
                    WHERE Id = $p4
                    """, 7);
                // Fills the URL only on an existing Tree link that is blank; an existing non-blank
                // URL is kept.
                using var upTree = Prepare(conn, """
                    UPDATE RelativeLinks SET TheURL = $p2
                    WHERE RelativeId = $p0 AND DataSource = $p1 AND TypeURL = 'Tree' AND coalesce(trim(TheURL), '') = ''
                    """, 3);
                // Adds a Tree link only if none exists for this person and source. Tree links
                // carry ProfileId -1, so they are not tied to the owner's profile.
                using var insTree = Prepare(conn, """
                    INSERT INTO RelativeLinks (ProfileId, RelativeId, DataSource, TheURL, TypeURL)
                    SELECT -1, $p0, $p1, $p2, 'Tree'
                    WHERE NOT EXISTS (SELECT 1 FROM RelativeLinks
                                      WHERE RelativeId = $p0 AND DataSource = $p1 AND TypeURL = 'Tree')
                    """, 3);
                // Always overwrites the URL of the owner profile's existing Profile link to this
                // person.
                using var upProfile = Prepare(conn, """
                    UPDATE RelativeLinks SET TheURL = $p3
                    WHERE ProfileId = $p0 AND RelativeId = $p1 AND DataSource = $p2 AND TypeURL = 'Profile'
                    """, 4);
                // Inserts only when no such link exists, so LinksAdded counts only new links.
                using var insProfile = Prepare(conn, """
                    INSERT INTO RelativeLinks (ProfileId, RelativeId, DataSource, TheURL, TypeURL)
                    SELECT $p0, $p1, $p2, $p3, 'Profile'
                    WHERE NOT EXISTS (SELECT 1 FROM RelativeLinks
                                      WHERE ProfileId = $p0 AND RelativeId = $p1 AND DataSource = $p2 AND TypeURL = 'Profile')
                    """, 4);
                using var insIcw = Prepare(conn, """
                    INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs, NumSegments, LargestSegment, DateAdded)
                    VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)
                    """, 7);
                // A positive value overwrites the stored figure; zero or a negative value keeps
                // what is stored.
                using var upIcw = Prepare(conn, """
                    UPDATE ICWs SET cMs = CASE WHEN $p0 > 0 THEN $p0 ELSE cMs END,
                                NumSegments = CASE WHEN $p1 > 0 THEN $p1 ELSE NumSegments END,
                                LargestSegment = CASE WHEN $p2 > 0 THEN $p2 ELSE LargestSegment END
                    WHERE Id = $p3
                    """, 4);
                // Reads the id of the ICWs row just inserted.
                using var lastId = Prepare(conn, "SELECT last_insert_rowid()", 0);

                foreach (var match in chunk)
                {
                    // A match without a key never enters personByKey, so its pairs, segments and
                    // tree are skipped as well.
                    if (string.IsNullOrEmpty(match.Key)) continue;
                    // Passes false because a match is never treated as a profile owner here. An
                    // existing person only gains fields that are still empty.
                    long id = GetOrCreatePerson(conn, kit.Source, match, false, importDate, counts);
                    personByKey[match.Key] = id;

                    // Link + relationship
                    Bind(byOwner, kit.ProfileId, id);
                    long? linkId = null;
                    using (var reader = byOwner.ExecuteReader())
                        if (reader.Read()) { linkId = reader.GetInt64(0); }

                    // Derived from shared cM; for example, 150 cM falls in the under-418 band and
                    // gives "2nd Cousin", and 0 gives "", which is stored as NULL.
                    string relationship = Relationship(match.SharedCm);
                    // A note that is null or blank after trimming is stored as NULL through
                    // nullif.
                    string note = (match.Notes ?? "").Trim();
                    if (linkId is null)
                    {
                        Bind(insLink, kit.ProfileId, id, match.SharedCm, match.LongestSegment,
                            match.Segments, match.Side, relationship, note);
                        insLink.ExecuteNonQuery();
                    }
                    else
                    {
                        // Never overwrite a side a human chose
                        Bind(upLink, match.SharedCm, match.LongestSegment, match.Segments,
                            match.Side, linkId, relationship, note);
                        upLink.ExecuteNonQuery();
                    }
                    // Counts each match whether its link was inserted or updated.
                    counts.MatchRows++;

                    // The family tree URL → RelativeLinks 'Tree'
                    if (!string.IsNullOrWhiteSpace(match.TreeUrl))
                    {
                        Bind(upTree, id, kit.Source, match.TreeUrl.Trim());
                        Bind(insTree, id, kit.Source, match.TreeUrl.Trim());
                        // Both statements always run, and at most one of them changes a row. A
                        // blank link filled (1+0) or a new link added (0+1) is counted; an
                        // existing non-blank URL gives 0+0 and stays unchanged.
                        if (upTree.ExecuteNonQuery() + insTree.ExecuteNonQuery() > 0)
                            counts.LinksAdded += 1;
                    }

                    // The match's own kit page → RelativeLinks 'Profile'
                    if (!string.IsNullOrWhiteSpace(match.ProfileUrl) && id != kit.OwnerId)
                    {
                        // No Profile link is written when the match is the owner.
                        Bind(upProfile, kit.ProfileId, id, kit.Source, match.ProfileUrl.Trim());
                        upProfile.ExecuteNonQuery();
                        Bind(insProfile, kit.ProfileId, id, kit.Source, match.ProfileUrl.Trim());
                        if (insProfile.ExecuteNonQuery() > 0) counts.LinksAdded += 1;
                    }

                    // The owner↔match pair-IBD row.
                    if (id != kit.OwnerId)
                    {
                        if (ownerIcw.TryGetValue(id, out var known))
                        {
                            // Upgrade from the match's own figures where they are given
                            double cM = match.SharedCm > 0 ? match.SharedCm : known.cM;
                            long segs = match.Segments > 0 ? match.Segments : known.segs;
                            double largest = match.LongestSegment > 0 ? match.LongestSegment : known.largest;
                            // Skips the write when the merged figures equal what is stored.
                            if (known.cM != cM || known.segs != segs || known.largest != largest)
                            {
                                Bind(upIcw, match.SharedCm, match.Segments,
                                    match.LongestSegment, known.id);
                                upIcw.ExecuteNonQuery();
                                ownerIcw[id] = (known.id, cM, segs, largest);
                            }
                            // Counted as existing whether or not the row was updated.
                            counts.OwnerIcwExisting += 1;
                        }
                        else
                        {
                            // New rows always place the owner in RelativeId1.
                            Bind(insIcw, kit.OwnerId, id, kit.Source, match.SharedCm,
                                match.Segments, match.LongestSegment, dateAdded);
                            insIcw.ExecuteNonQuery();
                            // Caching the new id makes a repeat of this person in the kit update
                            // this row instead of inserting another.
                            long newId = SqlConvert.Long(lastId.ExecuteScalar());
                            ownerIcw[id] = (newId, match.SharedCm, match.Segments, match.LongestSegment);
                            counts.OwnerIcwInserted += 1;
                        }
                    }
                }
                // The int result only satisfies the transaction helper's signature.
                return Task.FromResult(0);
            }, foreignKeys: true, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Pair-IBD rows between the family's kits. Per chunk, committed
    /// before the next.</summary>
    private async Task ImportIcwPairsAsync(KitImport kit, KitImportCounts counts,
        Dictionary<string, long> personByKey, string dateAdded, CancellationToken ct)
    {
        // When the kit has no pair rows, no read is made.
        if (kit.Icws.Count == 0) return;
        // Loads every pair row for this source, not only the owner's. Pair normalizes order, so
        // (a, b) and (b, a) count as one pair. zeroCm holds a row id for each pair whose stored cM
        // is zero or less.
        var (known, zeroCm) = await _db.ReadAsync(async conn =>
        {
            var pairs = new HashSet<(long, long)>();
            var zero = new Dictionary<(long, long), long>();
            foreach (var row in await SqlRows.QueryAsync(conn,
                "SELECT Id, RelativeId1, RelativeId2, cMs FROM ICWs WHERE MatchSource = $p0",
                ct, kit.Source).ConfigureAwait(false))
            {
                var pair = Pair(SqlConvert.Long(row["RelativeId1"]), SqlConvert.Long(row["RelativeId2"]));
                pairs.Add(pair);
                // TryAdd keeps the first such row when a pair has several.
                if (SqlConvert.Double(row["cMs"]) <= 0) zero.TryAdd(pair, SqlConvert.Long(row["Id"]));
            }
            return (pairs, zero);
        }, ct).ConfigureAwait(false);

        foreach (var chunk in kit.Icws.Chunk(PairChunk))
        {
            ct.ThrowIfCancellationRequested();
            await _db.WriteInTransactionAsync<int>((conn, _) =>
            {
                using var insert = Prepare(conn, """
                    INSERT INTO ICWs (RelativeId1, RelativeId2, MatchSource, cMs, NumSegments, DateAdded)
                    VALUES ($p0, $p1, $p2, $p3, $p4, $p5)
                    """, 6);
                // The SQL repeats the zero check, so a row that already has a positive cM is never
                // overwritten.
                using var upzero = Prepare(conn,
                    "UPDATE ICWs SET cMs = $p0 WHERE Id = $p1 AND coalesce(cMs, 0) <= 0", 2);
                foreach (var icw in chunk)
                {
                    // Both keys must be present, and both persons must be among this kit's
                    // matches.
                    if (icw.Key1 is null || icw.Key2 is null) continue;
                    if (!personByKey.TryGetValue(icw.Key1, out long a)
                        || !personByKey.TryGetValue(icw.Key2, out long b)) continue;

                    // Order-independent identity; for example, (12, 7) becomes (7, 12).
                    var pair = Pair(a, b);
                    // Add returns false for a known pair. Inserted pairs join the set, so a
                    // duplicate within the kit counts as existing instead of being inserted twice.
                    if (!known.Add(pair))
                    {
                        counts.IcwExisting += 1;
                        // Known but cM 0 — the pushed total fills it in
                        if (icw.TotalCm > 0 && zeroCm.Remove(pair, out long zeroId))
                        {
                            Bind(upzero, icw.TotalCm, zeroId);
                            upzero.ExecuteNonQuery();
                        }
                        continue;
                    }

                    // LargestSegment is not written for these rows.
                    Bind(insert, a, b, kit.Source, icw.TotalCm, icw.Segments, dateAdded);
                    insert.ExecuteNonQuery();
                    counts.IcwInserted += 1;
                }
                return Task.FromResult(0);
            }, foreignKeys: true, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Segments: wipe the kit's Matches data and re-add it from the gather
    /// (snapshot semantics — a match that dropped below the threshold must not
    /// linger). Positions are stored in megabases when the source divides base
    /// pairs.
    /// </summary>
    private async Task ImportSegmentsAsync(KitImport kit, KitImportCounts counts,
        Dictionary<string, long> personByKey, string dateAdded, CancellationToken ct)
    {
        // Every match row that reports the owner as the matched person gets an
        // unassigned link on the owner's profile, unless it has one already.
        await _db.WriteInTransactionAsync<int>((conn, _) =>
        {
            // Runs before the early return below. It links the owner's profile to match rows from
            // any source in which the owner is RelativeId2, marked unassigned ('?').
            Execute(conn, """
                INSERT INTO ProfileToMatches (ProfileId, MatchId, RelativeId, Side, GroupName, isConfirmed, isHidden)
                SELECT $p0, m.Id, m.RelativeId1, '?', '', 0, 0 FROM Matches m
                WHERE m.RelativeId2 = $p1
                  AND NOT EXISTS (SELECT 1 FROM ProfileToMatches l WHERE l.MatchId = m.Id AND l.ProfileId = $p0)
                """, kit.ProfileId, kit.OwnerId);
            return Task.FromResult(0);
        }, foreignKeys: true, ct).ConfigureAwait(false);

        // Whether the owner already has segment rows for this source that the wipe would remove.
        bool hasMatches = await _db.ReadAsync(conn =>
            SqlRows.ScalarAsync(conn,
                "SELECT COUNT(*) FROM Matches WHERE MatchSource = $p0 AND RelativeId1 = $p1",
                ct, kit.Source, kit.OwnerId), ct).ConfigureAwait(false) > 0;
        // Skips only when there is nothing to write and nothing to wipe. A kit with no segments
        // but old rows still proceeds, and its old rows are removed.
        if (kit.Segments.Count == 0 && !hasMatches) return;

        // The wipe and the re-add share one transaction.
        await _db.WriteInTransactionAsync<int>(async (conn, _) =>
        {
            bool inMegabases = await DividesBasePairsAsync(conn, kit.Source, ct).ConfigureAwait(false);

            // Capture every segment link of this kit BEFORE the wipe, keyed by
            // (matched person, chromosome, rounded start, rounded end).
            var oldLinks = await ReadSegmentLinksAsync(conn, kit, inMegabases, ct).ConfigureAwait(false);
            // The profile-owner map comes from the same connection inside this transaction.
            var profilesByOwner = await ReadProfileOwnersAsync(conn, ct).ConfigureAwait(false);

            // Links are deleted before the match rows they reference.
            Execute(conn, """
                DELETE FROM ProfileToMatches WHERE MatchId IN
                    (SELECT Id FROM Matches WHERE MatchSource = $p0 AND RelativeId1 = $p1)
                """, kit.Source, kit.OwnerId);
            Execute(conn, "DELETE FROM Matches WHERE MatchSource = $p0 AND RelativeId1 = $p1",
                kit.Source, kit.OwnerId);

            // Each segment becomes its own Matches row, with NumSegments 1 and LargestSegment set
            // to the rounded cM.
            using var insertMatch = Prepare(conn, """
                INSERT INTO Matches (RelativeId1, RelativeId2, MatchSource, Chr, StartPoint, EndPoint, cMs, SNPs,
                                     DateAdded, NumSegments, LargestSegment)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, 1, $p9)
                """, 10);
            using var insertLink = Prepare(conn, """
                INSERT INTO ProfileToMatches (ProfileId, MatchId, RelativeId, Side, GroupName, isConfirmed, isHidden)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)
                """, 7);
            using var lastId = Prepare(conn, "SELECT last_insert_rowid()", 0);

            // written counts kept segments; n counts every segment, including skipped ones, to
            // pace cancellation checks.
            int written = 0;
            int userDataCarried = 0;
            int n = 0;
            foreach (var seg in kit.Segments)
            {
                // Checks cancellation on every 2000th segment.
                if (++n % PairChunk == 0) ct.ThrowIfCancellationRequested();
                // a segment is a positioned object (CHR + geometry) or it is nothing
                if (seg.Chr <= 0 || seg.MatchKey is null
                    || !personByKey.TryGetValue(seg.MatchKey, out long matchRelativeId)) continue;

                double start = seg.Start, end = seg.End;
                // For example, a start of 12,345,678 becomes floor(123.45678) / 10 = 12.3.
                if (inMegabases) (start, end) = ToMegabases(seg.Start, seg.End);

                // LargestSegment is the cM rounded to a whole number; for example, 7.6 becomes 8.
                Bind(insertMatch, kit.OwnerId, matchRelativeId, kit.Source, seg.Chr, start, end,
                    seg.Cm, seg.Snps, dateAdded, (long)Math.Round(seg.Cm));
                insertMatch.ExecuteNonQuery();

                long matchId = SqlConvert.Long(lastId.ExecuteScalar());

                // The ProfileToMatches links of every new match row. A segment that
                // is the SAME object as one already linked carries that link's user
                // data; a new or changed segment defaults to unassigned.
                var key = SegmentKey(matchRelativeId, seg.Chr, start, end);
                // links stays null when no old segment has the same key at tenth-of-a-unit
                // rounding.
                oldLinks.TryGetValue(key, out var links);
                // the owner's profile, plus every profile the matched person owns
                var carries = new Dictionary<long, long> { [kit.ProfileId] = matchRelativeId };
                // Profiles owned by the matched person get the owner as counterpart. TryAdd never
                // replaces an entry already present.
                if (profilesByOwner.TryGetValue(matchRelativeId, out var otherProfiles))
                    foreach (long otherProfile in otherProfiles)
                        carries.TryAdd(otherProfile, kit.OwnerId);
                // the old links' own carriers, by their recorded counterpart
                if (links is not null)
                    foreach (var (profile, link) in links)
                        carries.TryAdd(profile, link.RelativeId);

                // Writes one link per carrying profile.
                foreach (var (carryProfile, counterpart) in carries)
                {
                    // User data is reused only when the old link has some. Otherwise the defaults
                    // '?', '', 0, 0 apply, though an old carrier keeps its recorded counterpart.
                    SegmentLink? link = links is not null && links.TryGetValue(carryProfile, out var old)
                        && old.HasUserData ? old : null;
                    Bind(insertLink, carryProfile, matchId, counterpart,
                        link?.Side ?? "?", link?.GroupName ?? "", link?.Confirmed ?? 0L, link?.Hidden ?? 0L);
                    insertLink.ExecuteNonQuery();
                    if (link is not null) userDataCarried += 1;
                }
                written += 1;
                // Reports the running count of kept segments.
                SegmentWritten?.Invoke(written);
            }
            ct.ThrowIfCancellationRequested();   // the break must never be swallowed
            // Totals are added only after the whole loop has finished.
            counts.SegmentsInserted += written;
            counts.SegmentUserDataCarried += userDataCarried;
            return 0;
        }, foreignKeys: true, ct).ConfigureAwait(false);
    }

    /// <summary>Every ProfileToMatches link of a kit's match set, keyed
    /// (person, chromosome, start, end) — captured before the wipe so their
    /// user data can be carried to the re-added segments.</summary>
    private static async Task<Dictionary<(long, int, long, long), Dictionary<long, SegmentLink>>>
        ReadSegmentLinksAsync(SqliteConnection conn, KitImport kit, bool inMegabases,
            CancellationToken ct)
    {
        // Maps segment key to profile id to that profile's link.
        var links = new Dictionary<(long, int, long, long), Dictionary<long, SegmentLink>>();
        foreach (var row in await SqlRows.QueryAsync(conn, """
            SELECT l.ProfileId, l.RelativeId, l.Side, l.GroupName, l.isConfirmed, l.isHidden,
                   m.RelativeId2, m.Chr, m.StartPoint, m.EndPoint
            FROM ProfileToMatches l JOIN Matches m ON m.Id = l.MatchId
            WHERE m.MatchSource = $p0 AND m.RelativeId1 = $p1 AND l.ProfileId IS NOT NULL
            ORDER BY l.Id
            """, ct, kit.Source, kit.OwnerId).ConfigureAwait(false))
        {
            // Stored positions go through the same conversion as new ones so that keys line up.
            // Values already in megabases have an end under 1000 and pass through unchanged.
            double start = SqlConvert.Double(row["StartPoint"]);
            double end = SqlConvert.Double(row["EndPoint"]);
            if (inMegabases) (start, end) = ToMegabases(start, end);
            // The key's person is RelativeId2, the matched person, as in the write path.
            var key = SegmentKey(SqlConvert.Long(row["RelativeId2"]), SqlConvert.Int(row["Chr"]), start, end);
            if (!links.TryGetValue(key, out var perProfile))
                links[key] = perProfile = [];
            // Rows come in link-Id order, so when a profile has two links for one key, the later
            // link wins.
            perProfile[SqlConvert.Long(row["ProfileId"])] = new SegmentLink(
                SqlConvert.Long(row["RelativeId"]), row["Side"] as string, row["GroupName"] as string,
                row["isConfirmed"], row["isHidden"]);
        }
        return links;
    }

    /// <summary>Which profiles each person owns.</summary>
    private static async Task<Dictionary<long, List<long>>> ReadProfileOwnersAsync(
        SqliteConnection conn, CancellationToken ct)
    {
        // Maps each person to the profiles that person owns, in ascending profile Id.
        var owners = new Dictionary<long, List<long>>();
        foreach (var row in await SqlRows.QueryAsync(conn,
            "SELECT Id, RelativeId FROM Profiles WHERE RelativeId IS NOT NULL ORDER BY Id", ct).ConfigureAwait(false))
        {
            long personId = SqlConvert.Long(row["RelativeId"]);
            if (!owners.TryGetValue(personId, out var profiles))
                owners[personId] = profiles = [];
            profiles.Add(SqlConvert.Long(row["Id"]));
        }
        return owners;
    }

    /// <summary>Ahnentafels for gathered family trees; locked trees are left alone.</summary>
    private async Task ImportTreesAsync(KitImport kit, KitImportCounts counts,
        Dictionary<string, long> personByKey, CancellationToken ct)
    {
        // Groups trees by match key with personByKey's comparer, so spelling variants of one key
        // combine; 200 groups go into each transaction.
        foreach (var chunk in kit.Trees
                     .GroupBy(t => t.MatchKey, personByKey.Comparer)
                     .Chunk(TreeChunk))
        {
            ct.ThrowIfCancellationRequested();
            await _db.WriteInTransactionAsync<int>((conn, _) =>
            {
                using var locked = Prepare(conn, "SELECT AhnentafelLocked FROM Relatives WHERE Id = $p0", 1);
                using var wipe = Prepare(conn, "DELETE FROM Ahnentafels WHERE RelativeId = $p0", 1);
                using var insert = Prepare(conn, """
                    INSERT INTO Ahnentafels (RelativeId, Seq, Surname, Name, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace, StdSurname)
                    VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9)
                    """, 10);
                foreach (var tree in chunk)
                {
                    // Skips a null key and any person not among the kit's matches.
                    if (tree.Key is null || !personByKey.TryGetValue(tree.Key, out long id)) continue;
                    Bind(locked, id);
                    // DBNull is turned into null before the lock test. A locked person keeps their
                    // existing rows untouched.
                    if (SqlRows.IsTrue(locked.ExecuteScalar() is { } value and not DBNull ? value : null))
                    {
                        counts.LockedTreesSkipped++;
                        continue;
                    }
                    // The person's whole tree is replaced: old rows are deleted before the new
                    // ones are written.
                    Bind(wipe, id);
                    wipe.ExecuteNonQuery();
                    // Rows with Seq below 1 are dropped.
                    foreach (var row in tree.Where(r => r.Seq >= 1))
                    {
                        // Sex is derived from Seq, and StdSurname is the trimmed, upper-cased
                        // surname; for example, " Smith " becomes "SMITH".
                        Bind(insert, id, row.Seq, row.Surname, row.Name, SexFromSeq(row.Seq),
                            row.BirthYear, row.BirthPlace, row.DeathYear, row.DeathPlace,
                            (row.Surname ?? "").Trim().ToUpperInvariant());
                        insert.ExecuteNonQuery();
                        counts.AhnentafelRows++;
                    }
                    // Counted even when every row was filtered out.
                    counts.MatchesWithTrees++;
                }
                return Task.FromResult(0);
            }, foreignKeys: true, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps a single push record per source and kit key: existing rows are deleted and the new row
    /// is inserted in one transaction.
    /// </summary>
    public Task RecordPushAsync(int source, string kitKey, long profileId,
        string? gatherFingerprint, string? clientVersion, CancellationToken ct = default) =>
        _db.WriteInTransactionAsync<int>((conn, _) =>
        {
            Execute(conn, "DELETE FROM DGC_PushState WHERE MatchSource = $p0 AND KitKey = $p1",
                source, kitKey);
            Execute(conn, """
                INSERT INTO DGC_PushState (MatchSource, KitKey, ProfileId, GatherFingerprint, PushedAt, ClientVersion)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5)
                """, source, kitKey, profileId, gatherFingerprint, _clock.Stamp(), clientVersion);
            return Task.FromResult(0);
        }, foreignKeys: true, ct);

    /// <summary>A segment's link on one profile, as read before the wipe.</summary>
    private sealed record SegmentLink(long RelativeId, string? Side, string? GroupName, object? Confirmed,
        object? Hidden)
    {
        /// <summary>Whether the user assigned anything to the link.</summary>
        public bool HasUserData =>
            !string.IsNullOrEmpty(GroupName) || (!string.IsNullOrEmpty(Side) && Side != "?")
            || SqlRows.IsTrue(Confirmed) || SqlRows.IsTrue(Hidden);
    }
}
