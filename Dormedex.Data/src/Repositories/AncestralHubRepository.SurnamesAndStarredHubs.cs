using Dapper;
using Dormedex.Core.Models;
using Dormedex.Core.Services;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Surnames with the most people in the family tree within N
/// generations of a chosen hub person.
///
/// The ancestry chart already computes this for a single person at a time;
/// exploring "who are the Smiths in this branch" then takes multiple
/// round-trips and re-renders the chart on every step. This query does the
/// aggregation server-side in one shot.
///
/// Algorithm:
///   1. Walk the partner graph from the hub for generationsBack levels,
///      allowing either partner at each step.
///   2. Join each visited person to their last-name entries and take the
///      first word of each as the surname.
///   3. Group by surname and count, sort descending.
///
/// Cycles are not an issue because we group-by and we cap generation count.
/// </summary>
public sealed partial class AncestralHubRepository
{
    public async Task<IEnumerable<AncestralSurnameCount>> GetTopSurnamesAsync(
        long hubPersonId,
        int generationsBack = 3,
        int limit = 20,
        CancellationToken cancellationToken = default)
    {
        // generationsBack must be from 1 to 12. The upper bound caps the recursion depth of the
        // walk.
        ArgumentOutOfRangeException.ThrowIfLessThan(generationsBack, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(generationsBack, 12);
        // A zero or negative limit throws rather than returning an empty list.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        // Apply the same "real person" filter as the ancestry chart so that
        // placeholder partners (gender 3 / 'Unknown' with no name) plus
        // contaminated dates between strangers don't pollute generational math.
        //
        // Lifespan bounds are fixed constants, not user-configurable.
        const long badMin = -538991198018176;
        // The lifespan bounds are symmetric. A death date at or before the birth date excludes the
        // person regardless of these bounds.
        const long badMax =  538991198018176;
        // Only the two compile-time constants are interpolated into the SQL. The hub id, depth and
        // limit are bound as parameters. The hub must pass the real_people filter, or the result
        // is empty. Each step moves only onto real people, so a placeholder ends that branch.
        // UNION drops duplicate (person, depth) rows, so a cycle only adds rows until depth
        // reaches generationsBack. A person reached at two depths is counted once per depth. The
        // surname is the text before the first space: "Smith Jones" gives INSTR = 6, and SUBSTR(1,
        // 5) gives "Smith". A name with no space is kept whole because of the appended space. A
        // name that begins with a space yields an empty surname.
        var sql = $"""
            WITH RECURSIVE
            real_people AS (
                SELECT p.id
                FROM person p
                LEFT JOIN "date" b ON b.id = p.birth_datetime AND b.delete_ind = 0
                LEFT JOIN "date" d ON d.id = p.death_datetime AND d.delete_ind = 0
                WHERE p.delete_ind = 0
                  AND (
                    p.gender IN (1, 2)
                    OR (p.partial_name IS NOT NULL AND LENGTH(TRIM(p.partial_name)) > 0)
                  )
                  AND NOT (
                    b.sortable_date IS NOT NULL AND d.sortable_date IS NOT NULL
                    AND (
                      d.sortable_date <= b.sortable_date
                      OR (d.sortable_date - b.sortable_date) < {badMin}
                      OR (d.sortable_date - b.sortable_date) > {badMax}
                    )
                  )
            ),
            ancestors AS (
                SELECT p.id AS person_id, 0 AS depth
                FROM person p
                INNER JOIN real_people rp ON rp.id = p.id
                WHERE p.id = @hubPersonId
                UNION
                -- The move_partner family rewrite (2026-05-11) flipped the
                -- partner-row convention: parents (pr.person_id) go in FIRST,
                -- the child is the second person. Original relationship-of-
                -- move form kept partner_person_id = person_id + swap = 0, so
                -- this walk matches both forms (the swap=0 branch is dead
                -- for move-created rows but live for any re-syncs of the
                -- original write form if the undelete logic ever runs again).
                SELECT
                    CASE WHEN pr.person_id = a.person_id AND pr.partner_swap = 0
                         THEN pr.partner_person_id ELSE pr.person_id END,
                    a.depth + 1
                FROM ancestors a
                INNER JOIN partner_relation pr
                    ON (pr.person_id = a.person_id AND pr.partner_swap = 0)
                    OR (pr.partner_person_id = a.person_id AND pr.partner_swap = 1)
                INNER JOIN real_people rp
                    ON rp.id = (CASE WHEN pr.person_id = a.person_id AND pr.partner_swap = 0
                                     THEN pr.partner_person_id ELSE pr.person_id END)
                WHERE a.depth < @generationsBack
            ),
            labelled AS (
                -- One row per (ancestor, surname) pair so multi-surname records
                -- (rare but possible) still get counted fairly.
                SELECT a.person_id,
                       TRIM(SUBSTR(nl.last_name, 1, INSTR(nl.last_name || ' ', ' ') - 1)) AS surname
                FROM ancestors a
                INNER JOIN person_name pn ON pn.person_id = a.person_id
                INNER JOIN name_list nl ON nl.id = pn.name_list_id
                    AND nl.name_type = @lastNameType
                    AND nl.last_name <> ''
            )
            SELECT surname AS Surname, COUNT(*) AS Count
            FROM labelled
            GROUP BY surname
            ORDER BY COUNT(*) DESC, surname ASC
            LIMIT @limit
            """;
        // Dapper maps the Surname and Count aliases onto AncestralSurnameCount by name.
        return await Sql.DapperReadOnly.QueryAsync<AncestralSurnameCount>(
            new CommandDefinition(
                sql,
                new
                {
                    hubPersonId,
                    generationsBack,
                    limit,
                    lastNameType = (int)NameType.LastName,
                },
                cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Lightweight list of people who could reasonably be used as a chart
    /// hub. "Starred" flavours are people with the most children or partners
    /// (the ones whose family trees are worth exposing).
    ///
    /// Returns a single SELECT-shaped DTO per hub so the client can render
    /// the same primary/secondary structure as PersonHit.
    /// </summary>
    public async Task<IEnumerable<AncestorHub>> GetStarredHubsAsync(
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // partner_count counts rows where the person is person_id. child_count counts rows where
        // the person is partner_person_id. Only their sum is compared, so a person qualifies with
        // any mix totalling at least 2. Ties sort by last name, then given name. Missing names
        // sort as empty text, so nameless people come first among equal totals.
        const string sql = """
            SELECT p.id              AS Id,
                   CAST(MAX(fn.given_name)     AS TEXT) AS GivenName,
                   CAST(MAX(fn.last_name)      AS TEXT) AS LastName,
                   CAST(MAX(pn.preferred_name) AS TEXT) AS PreferredName,
                   p.birth_datetime  AS BirthDatetimeId,
                   p.death_datetime  AS DeathDatetimeId,
                   p.gender          AS Sex,
                   pr.partner_count  AS PartnerCount,
                   pc.child_count    AS ChildCount
            FROM person p
            LEFT JOIN (
                SELECT person_id, COUNT(*) AS partner_count
                FROM partner_relation
                WHERE partner_person_id IS NOT NULL
                GROUP BY person_id
            ) pr ON pr.person_id = p.id
            LEFT JOIN (
                SELECT partner_person_id AS person_id, COUNT(*) AS child_count
                FROM partner_relation
                WHERE partner_person_id IS NOT NULL
                GROUP BY partner_person_id
            ) pc ON pc.person_id = p.id
            LEFT JOIN person_name pn       ON pn.person_id = p.id
            LEFT JOIN name_list   pnl      ON pnl.id = pn.name_list_id AND pnl.delete_ind = 0
            LEFT JOIN person_name fn_join  ON fn_join.person_id = p.id
            LEFT JOIN name_list   fn       ON fn.id = fn_join.name_list_id AND fn.delete_ind = 0
                                          AND fn.name_type = @firstNameType
            WHERE p.delete_ind = 0
              AND (COALESCE(pr.partner_count, 0) + COALESCE(pc.child_count, 0)) >= 2
            GROUP BY p.id
            ORDER BY (COALESCE(pr.partner_count, 0) + COALESCE(pc.child_count, 0)) DESC,
                     COALESCE(LastName, '') ASC,
                     COALESCE(GivenName, '') ASC
            LIMIT @limit
            """;
        // The query is read untyped because each row is projected into AncestorHub by hand below.
        var rows = await Sql.DapperReadOnly.QueryAsync(
            new CommandDefinition(
                sql,
                new { limit, firstNameType = (int)NameType.FirstName },
                cancellationToken: cancellationToken));

        // Select is lazy, so the projection runs again each time the result is enumerated.
        return rows.Select(r =>
        {
            // The hub is keyed by the person id and named by the preferred name, else given and
            // last name. The query selects date ids, not years, and no generation or compute date,
            // so those stay unset. Gender is an integer column, kept as its text.
            return new AncestorHub(((long)r.Id).ToString(), (string?)r.PreferredName ?? $"{r.GivenName} {r.LastName}".Trim())
            {
                Id = (long)r.Id,
                Sex = ((object?)r.Sex)?.ToString(),
                MemberCount = SqlConvert.Int(r.PartnerCount) + SqlConvert.Int(r.ChildCount),
            };
        });
    }
}
