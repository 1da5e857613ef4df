/*
 * Runs two read-only Dapper queries through _db.ReadAsync. Relative ids are mapped to display
 * names. For a profile, relatives are counted per standardized surname, and each surname is
 * flagged when it also appears in the tree of the relative who owns the profile.
 */
using Dapper;
using Dormedex.Core.Data;
using Microsoft.Extensions.Logging;

namespace Dormedex.Data.Repositories;

public sealed partial class AnalysisRepository : IAnalysisRepository
{
    public Task<IReadOnlyDictionary<long, string>> GetNamesAsync(IReadOnlyCollection<long> relativeIds, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            // An empty id set returns an empty dictionary without querying.
            if (relativeIds.Count == 0) return (IReadOnlyDictionary<long, string>)new Dictionary<long, string>();
            // Ids with no matching row are absent from the result. A null RelativeName falls back
            // to "#" plus the id, so id 42 becomes "#42".
            return (await conn.QueryAsync(new CommandDefinition(
                "SELECT Id, RelativeName FROM Relatives WHERE Id IN @ids",
                new { ids = relativeIds }, cancellationToken: ct)))
                .ToDictionary(r => (long)r.Id, r => (string?)r.RelativeName ?? "#" + (long)r.Id);
        }, ct);

    /// <summary>
    /// Surname distribution (the StdSurname field) over the whole profile, with the IsOwnSurname flag set.
    /// </summary>
    public Task<IReadOnlyList<SurnameCountRow>> GetSurnameDistributionAsync(long profileId, CancellationToken ct = default) =>
        _db.ReadAsync(async conn =>
        {
            // This is null when the profile is missing or has no owner relative, which leaves the
            // own set empty and every flag false.
            var ownerId = await conn.QueryFirstOrDefaultAsync<long?>(new CommandDefinition(
                "SELECT RelativeId FROM Profiles WHERE Id = @profileId", new { profileId }, cancellationToken: ct));
            // Matching ignores case, so "smith" marks a row for "Smith".
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ownerId is { } oid)
                foreach (var s in await conn.QueryAsync<string>(new CommandDefinition(
                             "SELECT DISTINCT StdSurname FROM Ahnentafels WHERE RelativeId = @ownerId AND StdSurname <> ''",
                             new { ownerId = oid }, cancellationToken: ct)))
                    own.Add(s);

            // COUNT(DISTINCT) counts each relative once per surname, however many entries they
            // have. Unboxing through long requires the provider to return Int64.
            return (IReadOnlyList<SurnameCountRow>)(await conn.QueryAsync(new CommandDefinition(
                    "SELECT a.StdSurname AS Surname, COUNT(DISTINCT a.RelativeId) AS Cnt\r\n" +
                    "FROM Ahnentafels a\r\n" +
                    "JOIN ProfileToRelative ptr ON ptr.RelativeId = a.RelativeId AND ptr.ProfileId = @profileId\r\n" +
                    "WHERE a.StdSurname IS NOT NULL AND a.StdSurname <> ''\r\n" +
                    "GROUP BY a.StdSurname\r\n" +
                    "ORDER BY Cnt DESC, a.StdSurname",
                    new { profileId }, cancellationToken: ct)))
                .Select(r => new SurnameCountRow((string)r.Surname, (int)(long)r.Cnt, own.Contains((string)r.Surname)))
                .ToList();
        }, ct);
}
