using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Per-person metadata writes, each its own statement. Every write sets only the columns
/// the caller supplied (null = unchanged).
/// </summary>
public sealed class PersonWriteRepository(DormedexDatabase db, IDormedexClock clock) : IPersonWriteRepository
{
    /// <summary>
    /// Only non-null fields of the edit are written, so null means "leave unchanged" and a column
    /// can't be cleared to NULL from here; an empty string still gets written.
    /// </summary>
    public Task UpdatePersonAsync(long relativeId, PersonEdit edit, CancellationToken ct = default)
        => db.WriteAsync<int>(async conn =>
        {
            var sets = new List<string>();
            var p = new DynamicParameters();
            p.Add("id", relativeId);
            // StatusDate is stamped from the clock only when Status is supplied, so the two always
            // change together.
            if (edit.Status is { } status)
            {
                Set("Status", "status", status);
                Set("StatusDate", "statusDate", clock.Stamp());
            }

            if (edit.MaternalHaplogroup is not null) { Set("MaternalHaplogroup", "matHap", edit.MaternalHaplogroup); }

            if (edit.PaternalHaplogroup is not null) { Set("PaternalHaplogroup", "patHap", edit.PaternalHaplogroup); }

            if (edit.Ethnicity is not null) { Set("Ethnicity", "eth", edit.Ethnicity); }

            if (edit.SurnameList is not null) { Set("SurnameList", "sur", edit.SurnameList); }

            if (edit.FamilyLocations is not null) { Set("FamilyLocations", "loc", edit.FamilyLocations); }

            if (edit.ContactName is not null) { Set("ContactName", "cname", edit.ContactName); }

            if (edit.ContactEmail is not null) { Set("ContactEmail", "cemail", edit.ContactEmail); }

            if (edit.UserDefined is not null) { Set("UserDefined", "ud", edit.UserDefined); }

            // With nothing to set, no statement runs; "UPDATE Person SET  WHERE" would be invalid
            // SQL.
            if (sets.Count == 0)
            {
                return 0;
            }

            // An unknown relativeId updates no rows and raises no error.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE Person SET " + string.Join(", ", sets) + " WHERE Id = @id", p, cancellationToken: ct));
            return 0;

            // Each column is paired with a fixed parameter name, so the SQL text holds no caller
            // data.
            void Set(string column, string param, object value)
            {
                sets.Add(column + " = @" + param);
                p.Add(param, value);
            }
        }, ct);

    /// <summary>
    /// The row is keyed by both profile and relative, so the same person's notes can differ under
    /// each profile.
    /// </summary>
    public Task UpdateMatchInfoAsync(long profileId, long relativeId, MatchInfoEdit edit, CancellationToken ct = default)
        => db.WriteAsync<int>(async conn =>
        {
            var sets = new List<string>();
            var p = new DynamicParameters();
            p.Add("profileId", profileId);
            p.Add("relativeId", relativeId);
            if (edit.Side is not null) { Set("Side", "side", edit.Side); }

            if (edit.Relationship is not null) { Set("Relationship", "rel", edit.Relationship); }

            if (edit.FamilyGroup is not null) { Set("FamilyGroup", "fg", edit.FamilyGroup); }

            if (edit.MrcaNote is not null) { Set("MRCANote", "mrca", edit.MrcaNote); }

            // With no supplied fields, no statement runs, for the same empty-SET reason as in
            // UpdatePersonAsync.
            if (sets.Count == 0)
            {
                return 0;
            }

            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE ProfileToRelative SET " + string.Join(", ", sets) + " WHERE ProfileId = @profileId AND RelativeId = @relativeId",
                p, cancellationToken: ct));
            return 0;

            void Set(string column, string param, object value)
            {
                sets.Add(column + " = @" + param);
                p.Add(param, value);
            }
        }, ct);
}
