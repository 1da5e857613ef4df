/*
 * Reads shared-match (ICW) pairs and ancestor surnames for a set of member ids and turns them into
 * CL_ICW and CL_Ancestor records. Both methods run through _db.ReadAsync and convert long relative
 * ids to strings. ICW rows are kept only when both relatives are in the set, and each pair is
 * mirrored so either relative can be the match.
 */
using Dapper;
using Dormedex.Core.Analysis.Wic;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<List<CL_ICW>> GetWicIcwAsync(IReadOnlyCollection<long> memberIds, int? source = null, CancellationToken ct = default) =>
        _db.ReadAsync<List<CL_ICW>>(async conn =>
        {
            var list = new List<CL_ICW>();
            // An empty id set returns at once, so an empty IN list never reaches the database.
            if (memberIds.Count == 0) return list;
            // A null source makes the MatchSource test true for every row, so all sources are
            // read.
            var rows = await conn.QueryAsync(new CommandDefinition(@"SELECT RelativeId1, RelativeId2, cMs FROM ICWs
WHERE RelativeId1 IN @ids AND RelativeId2 IN @ids
  AND (@source IS NULL OR MatchSource = @source)",
                new { ids = memberIds, source },
                cancellationToken: ct));
            foreach (var r in rows)
            {
                string id1 = ((long)r.RelativeId1).ToString();
                string id2 = ((long)r.RelativeId2).ToString();
                var cm = SqlConvert.Decimal(r.cMs);
                // Each row is added twice with the ids swapped and the same cM: a row 5,9 gives
                // entries 5→9 and 9→5.
                list.Add(new CL_ICW { MatchID = id1, ICWID = id2, ICWSharedCM = cm });
                list.Add(new CL_ICW { MatchID = id2, ICWID = id1, ICWSharedCM = cm });
            }
            return list;
        }, ct);

    public Task<List<CL_Ancestor>> GetWicAncestorsAsync(IReadOnlyCollection<long> memberIds, CancellationToken ct = default) =>
        _db.ReadAsync<List<CL_Ancestor>>(async conn =>
        {
            var list = new List<CL_Ancestor>();
            if (memberIds.Count == 0) return list;
            var rows = await conn.QueryAsync(new CommandDefinition(
                @"SELECT RelativeId, Surname, Name, BirthYear, DeathYear
FROM Ahnentafels
WHERE RelativeId IN @ids AND Surname IS NOT NULL AND Surname <> ''",
                new { ids = memberIds },
                cancellationToken: ct));
            foreach (var r in rows)
            {
                // Name holds the whole name and the overlay shows Given + " " + Surname, so a Name
                // ending in the surname (any case) is split there; any other Name is the given name.
                string? name = r.Name;
                string surname = r.Surname;
                // Example: Name "John Smith" ends with " smith" for Surname "smith", so Surname
                // becomes "Smith" as cased in Name and Given becomes "John". A null Name gives a
                // null Given and the stored Surname.
                bool split = name?.EndsWith(" " + surname, StringComparison.OrdinalIgnoreCase) == true;
                list.Add(new CL_Ancestor
                {
                    MatchID = ((long)r.RelativeId).ToString(),
                    Surname = split ? name![^surname.Length..] : surname,
                    Given = split ? name![..^(surname.Length + 1)] : name,
                    BirthDate = SqlConvert.NullableLong(r.BirthYear)?.ToString(),
                    DeathDate = SqlConvert.NullableLong(r.DeathYear)?.ToString()
                });
            }
            return list;
        }, ct);
}
