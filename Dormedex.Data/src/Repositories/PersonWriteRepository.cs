/*
 * Applies partial edits to a person row and to one profile-to-relative link by building an UPDATE
 * whose SET list holds only the supplied fields. Each method collects column assignments with
 * matching Dapper parameters, skips the statement when nothing was supplied, and runs inside the
 * database's write call. A null edit field means leave the column unchanged, so these methods
 * cannot set a column to NULL.
 */
using System.Collections.Generic;
using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;

namespace Dormedex.Data.Repositories;

public sealed class PersonWriteRepository : IPersonWriteRepository
{
    private readonly DormedexDatabase _db;
    private readonly IDormedexClock _clock;
    public PersonWriteRepository(DormedexDatabase db, IDormedexClock clock) { _db = db; _clock = clock; }

    public Task UpdatePersonAsync(long relativeId, PersonEdit edit, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            var sets = new List<string>();
            var p = new DynamicParameters(); p.Add("id", relativeId);
            // The local helper keeps each column assignment and its parameter in step; column and
            // parameter names are fixed literals, and only values are bound.
            void Add(string column, string param, object? value) { sets.Add(column + " = @" + param); p.Add(param, value); }

            if (edit.Status.HasValue)
            {
                Add("Status", "status", edit.Status.Value);
                // Changing Status also stamps StatusDate from the injected clock, even when the
                // new status equals the stored one.
                Add("StatusDate", "statusDate", _clock.Stamp());
            }
            if (edit.MaternalHaplogroup != null) Add("MaternalHaplogroup", "matHap", edit.MaternalHaplogroup);
            if (edit.PaternalHaplogroup != null) Add("PaternalHaplogroup", "patHap", edit.PaternalHaplogroup);
            if (edit.Ethnicity != null)          Add("Ethnicity", "eth", edit.Ethnicity);
            if (edit.SurnameList != null)        Add("SurnameList", "sur", edit.SurnameList);
            if (edit.FamilyLocations != null)    Add("FamilyLocations", "loc", edit.FamilyLocations);
            if (edit.ContactName != null)        Add("ContactName", "cname", edit.ContactName);
            if (edit.ContactEmail != null)       Add("ContactEmail", "cemail", edit.ContactEmail);
            if (edit.UserDefined != null)        Add("UserDefined", "ud", edit.UserDefined);

            // With no supplied fields no SQL runs; the 0 is only the value the write delegate must
            // return.
            if (sets.Count == 0) return 0;
            // An Id with no row updates nothing and raises no error, because the affected-row
            // count is not read.
            string sql = "UPDATE Relatives SET " + string.Join(", ", sets) + " WHERE Id = @id";
            await conn.ExecuteAsync(new CommandDefinition(sql, p, cancellationToken: ct));
            return 0;
        }, ct);

    public Task UpdateMatchInfoAsync(long profileId, long relativeId, MatchInfoEdit edit, CancellationToken ct = default)
        => _db.WriteAsync(async conn =>
        {
            var sets = new List<string>();
            // Rows are addressed by the ProfileId and RelativeId pair, so only that profile's link
            // to the relative changes.
            var p = new DynamicParameters(); p.Add("profileId", profileId); p.Add("relativeId", relativeId);
            if (edit.Side != null)          { sets.Add("Side = @side"); p.Add("side", edit.Side); }
            if (edit.Relationship != null)  { sets.Add("Relationship = @rel"); p.Add("rel", edit.Relationship); }
            if (edit.FamilyGroup != null)   { sets.Add("FamilyGroup = @fg"); p.Add("fg", edit.FamilyGroup); }
            if (edit.MrcaNote != null)      { sets.Add("MRCANote = @mrca"); p.Add("mrca", edit.MrcaNote); }
            if (sets.Count == 0) return 0;
            string sql = "UPDATE ProfileToRelative SET " + string.Join(", ", sets) +
                         " WHERE ProfileId = @profileId AND RelativeId = @relativeId";
            await conn.ExecuteAsync(new CommandDefinition(sql, p, cancellationToken: ct));
            return 0;
        }, ct);
}
