using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dormedex.Core.Model;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// People, trees and match keys as Dapper queries over the database.
/// </summary>
public sealed partial class PeopleRepository
{
    /// <summary>
    /// One person's pedigree by Ahnentafel number, first row per number.
    /// </summary>
    /// <param name="personGuid">The pedigree's owner.</param>
    /// <param name="generations">How far back to read known ancestors.</param>
    public Task<List<TreeEntry>> GetGatheredTreeAsync(
        string personGuid, int generations, CancellationToken ct = default)
    {
        return db.ReadAsync(async conn =>
        {
            var id = await PersonUpsertRepository.ResolveGuidAsync(conn, personGuid, ct)
                .ConfigureAwait(false);
            // An unknown guid yields an empty list, not null.
            if (id is null){
				return [];
			}
			// Numbers run 1..2^(generations+1)-1.
			var below = 1L << (Math.Clamp(generations, 0, 40) + 1);
            // The clamp keeps the shift inside a long. For example, generations 3 gives below 16,
            // so Seq 1..15 is read; zero or negative input reads only number 1.
            const string SQL = """
                SELECT Seq, Name, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace
                FROM Ahnentafels WHERE RelativeId = @id AND Seq >= 1 AND Seq < @below ORDER BY Seq, Id
                """;
			var rows = await conn.QueryAsync(new CommandDefinition(SQL, new { id, below }, cancellationToken: ct))
                .ConfigureAwait(false);
            // Rows arrive ordered by Seq then Id, and GroupBy keeps first-seen order, so each
            // number keeps its lowest-Id row and the list stays in ascending number order.
            return rows.Select(r => new TreeEntry(
                    SqlConvert.Long(r.Seq), r.Name as string, r.Sex as string,
                    SqlConvert.NullableInt(r.BirthYear), r.BirthPlace as string,
                    SqlConvert.NullableInt(r.DeathYear), r.DeathPlace as string))
                .GroupBy(e => e.Number).Select(g => g.First()).ToList();
        }, ct);
    }

    /// <summary>The match keys at a source of every relative linked to a profile that owns the kit key.</summary>
	public Task<List<PersonKey>> GetMatchKeysOfKitAsync(int source, string kitKey, CancellationToken ct = default)
	{
		return db.ReadAsync(async conn =>
		{
			// Profiles owning the kit key at this source lead to their linked relatives.
			const string SQL = """
                SELECT k.Id AS KeyId, k.RelativeId AS PersonId, r.PersonGuid, k.MatchSource AS Source, k.MatchKey AS Key,
                       k.MatchName AS Name, EXISTS (SELECT 1 FROM Profiles p WHERE p.RelativeId = r.Id) AS OwnsProfile,
                       r.RelativeName AS PersonName
                FROM MatchKeys k JOIN Relatives r ON r.Id = k.RelativeId WHERE k.MatchSource = @source AND k.RelativeId IN (
                       SELECT ptr.RelativeId FROM ProfileToRelative ptr
                       JOIN Profiles p ON p.Id = ptr.ProfileId
                       JOIN MatchKeys owner ON owner.RelativeId = p.RelativeId
                       WHERE owner.MatchKey = @kitKey AND owner.MatchSource = @source)
                """;
			// The IN test collapses duplicate links, so each key row appears once even when its
			// relative is linked through several owning profiles. Only keys at the same source are
			// returned.
			return (await conn.QueryAsync<KeyRow>(new CommandDefinition(SQL, new { source, kitKey }, cancellationToken: ct))
					.ConfigureAwait(false))
				.Select(ToKey).ToList();
		}, ct);
	}

    /// <summary>Whether a relation type is a parent (father, mother, or plain parent).</summary>
    private static bool IsParentType(string type)
        => type is not null
           && (type.Equals("father", StringComparison.OrdinalIgnoreCase)
               || type.Equals("mother", StringComparison.OrdinalIgnoreCase)
               || type.Equals("parent", StringComparison.OrdinalIgnoreCase));
}
