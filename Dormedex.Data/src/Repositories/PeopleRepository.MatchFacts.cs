/*
 * Gathers DNA match facts for one relative identified by GUID. The GUID is resolved to a row id,
 * then two queries run on the same connection: one reads each kit profile's match figures for that
 * relative, and one reads header fields from the relative's own row. Both results are combined
 * into a MatchFacts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    public async Task<MatchFacts?> GetMatchFactsAsync(SqliteConnection conn, string? personGuid,
        CancellationToken ct)
    {
        var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct).ConfigureAwait(false);
        // An unresolved GUID yields null before any query runs.
        if (id is null) return null;

        // Rows are ordered by shared DNA, largest first, with t.Id breaking ties so the order is
        // repeatable. A null profile name becomes an empty string.
        var rows = (await conn.QueryAsync(
                new CommandDefinition(
                    "SELECT p.Name, t.DNAShared, t.Segments, t.LargestSegment, t.Relationship, t.Side, t.FamilyGroup, t.MRCANote\n" +
                    "FROM ProfileToRelative t JOIN Profiles p ON p.Id = t.ProfileId\n" +
                    "WHERE t.RelativeId = @id ORDER BY t.DNAShared DESC, t.Id", new { id }, cancellationToken: ct)).
            ConfigureAwait(false))
            .Select(r => new KitMatchFact((string)r.Name ?? "", SqlConvert.Double(r.DNAShared))
            {
                Segments = SqlConvert.Int(r.Segments),
                LargestSegment = SqlConvert.Double(r.LargestSegment),
                Relationship = r.Relationship as string,
                Side = r.Side as string,
                Group = r.FamilyGroup as string,
                Note = r.MRCANote as string
            })
            .ToList();
        // QueryFirstAsync throws if no Relatives row has this id. Shared adds the ICWs rows naming
        // the relative as RelativeId1 to those naming it as RelativeId2.
        var head = await conn.QueryFirstAsync(
            new CommandDefinition(
                "SELECT r.ContactName, r.SurnameList, r.MaternalHaplogroup, r.PaternalHaplogroup,\n" +
                "       (SELECT COUNT(*) FROM Ahnentafels a WHERE a.RelativeId = r.Id) AS TreePeople,\n" +
                "       (SELECT COUNT(*) FROM ICWs i WHERE i.RelativeId1 = r.Id) + (SELECT COUNT(*) FROM ICWs i WHERE i.RelativeId2 = r.Id) AS Shared\nFROM Relatives r WHERE r.Id = @id",
                new { id }, cancellationToken: ct)).
            ConfigureAwait(false);
        // The rows list may be empty when no kit matches the relative.
        return new MatchFacts(rows)
        {
            ManagedBy = head.ContactName as string,
            Surnames = head.SurnameList as string,
            MaternalHaplogroup = head.MaternalHaplogroup as string,
            PaternalHaplogroup = head.PaternalHaplogroup as string,
            TreePeople = SqlConvert.Int(head.TreePeople),
            SharedMatches = SqlConvert.Int(head.Shared)
        };
    }
}
