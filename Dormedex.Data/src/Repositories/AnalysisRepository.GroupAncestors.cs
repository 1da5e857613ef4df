/*
 * For one profile and Ahnentafel group, reads each matching ancestor with its relative, then loads
 * all Ahnentafel rows of those relatives to find names by (relative, Seq). Each row becomes a
 * GroupCompareRow with the partner's name, line of ascent and side derived from Seq. Both queries
 * share one connection inside _db.ReadAsync.
 */
using Dapper;
using Dormedex.Core.Ancestry;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

/// <summary>Analysis views over the Ahnentafel data of a profile's relatives.</summary>
public sealed partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// For every ancestor in an Ahnentafel group, list the relatives who carry it, with its line of ascent and side, and
    /// the name of the paired ancestor at the neighbouring Ahnentafel number (resolved with one extra query).
    /// </summary>
    public Task<IReadOnlyList<GroupCompareRow>> GetGroupAncestorsAsync(long profileId, string groupName, CancellationToken ct = default)
        => _db.ReadAsync(async conn =>
        {
            // The ProfileToRelative join keeps only relatives linked to this profile; results are
            // ordered by relative name, then Seq.
            var rows = (await conn.QueryAsync(new CommandDefinition(
                "SELECT a.RelativeId, p.RelativeName, a.Name AS AncestorName, a.Seq,\r\n" +
                "       a.BirthYear, a.BirthPlace, a.DeathYear, a.DeathPlace\r\n" +
                "FROM Ahnentafels a\r\n" +
                "JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId\r\n" +
                "JOIN Relatives p ON p.Id = a.RelativeId\r\n" +
                "WHERE a.GroupName = @groupName\r\n" +
                "ORDER BY p.RelativeName, a.Seq",
                new { profileId, groupName }, cancellationToken: ct))).ToList();
            var ids = rows.Select(row => (long)row.RelativeId).Distinct().ToList();
            var nameBySeq = new Dictionary<(long RelativeId, long Seq), string>();
            // Skips the lookup query when the group yielded no rows, so no empty IN list is sent.
            if (ids.Count > 0)
            {
                // Not filtered by group, because the paired ancestor may sit outside the requested
                // group; a null name is stored as "".
                foreach (var r in await conn.QueryAsync(new CommandDefinition(
                    "SELECT RelativeId, Seq, Name FROM Ahnentafels WHERE RelativeId IN @ids",
                    new { ids }, cancellationToken: ct)))
                    nameBySeq[((long)r.RelativeId, (long)r.Seq)] = (string?)r.Name ?? "";
            }
            return (IReadOnlyList<GroupCompareRow>)rows.Select(r =>
                {
                    var rid = (long)r.RelativeId;
                    var seq = (long)r.Seq;
                    // Even Seq pairs with the next number, odd with the previous: 4 gives 5, 7
                    // gives 6; Seq 1 or less gives 0, meaning no partner.
                    var spouseSeq = seq <= 1 ? 0 : (seq % 2 == 0 ? seq + 1 : seq - 1);
                    // A partner absent from the lookup yields null, while one with a null name
                    // yields "".
                    var spouseName = spouseSeq > 0 && nameBySeq.TryGetValue((rid, spouseSeq), out var pn) ? pn : null;
                    var path = string.Join(" → ", AhnentafelMath.LineOfAscent(seq));
                    return new GroupCompareRow(rid, (string?)r.RelativeName ?? $"#{rid}", (string?)r.AncestorName ?? "", spouseName, path, seq,
                        AhnentafelMath.SideCode(seq), SqlConvert.NullableLong(r.BirthYear), (string?)r.BirthPlace,
                        SqlConvert.NullableLong(r.DeathYear), (string?)r.DeathPlace);
                }).ToList();
        }, ct);
}
