/*
 * Reads and writes the SQLite tables that hold DNA match lists and family-tree rows from Ancestry,
 * FTDNA, MyHeritage, GEDmatch and 23andMe, all through the shared dbConnection of the partial
 * DBManager class. Query methods choose SQL for each service, join match tables to tree tables
 * (Ancestry_matchTrees, DGTree with DGIndividual, MH_Ancestors, GM_Kit), and alias columns so
 * SQLite-net can fill shared row types such as CommonAncestorMatchInfo and MatchImportRow by name.
 * Many readers turn an ordinary failure into an empty list, and those with a separate
 * OperationCanceledException handler rethrow it so cancellation still reaches the caller. Writers
 * upper-case match and profile GUIDs before storing them, so the upper(...) lookups used elsewhere
 * in the class find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using AlnoTro.Logging;
using System.Text.RegularExpressions;

namespace DatabaseCore
{
    public partial class DBManager
    {
        // Returns match group GUIDs that have tree data for a given test kit, split by company
        public async Task<List<string>> GetMatchGuidsWithTreeDataForKit(string kitGuid, string company)
        {
            // Stays empty when company matches none of the three names, for example "GEDmatch" or
            // null, because string.Equals with null returns false.
            var guids = new List<string>();
            // Comparison ignores case, so "ancestry" and "ANCESTRY" take this branch too.
            if (string.Equals(company, "Ancestry", StringComparison.OrdinalIgnoreCase))
            {
                // Get distinct match GUIDs that have matchTrees data
                var matchTrees = await dbConnection.QueryAsync<Ancestry_matchTrees>(
                    "SELECT DISTINCT t.matchid FROM Ancestry_matchTrees t INNER JOIN Ancestry_matchGroups g ON t.matchid = g.matchGuid WHERE g.testguid = ?", kitGuid.ToUpper());
                // Rows whose matchid is null or empty are dropped; DISTINCT in the SQL already
                // keeps each GUID once within a branch.
                guids.AddRange(matchTrees.Select(x => x.matchid ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }
            else if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                // DGTree holds trees from several sources, so source = 'FTDNA' is needed; eKit1 is
                // the tester's kit and eKit2 the match kit that owns the tree.
                var trees = await dbConnection.QueryAsync<DGTree>(
                    "SELECT DISTINCT dt.matchID FROM DGTree dt INNER JOIN FTDNA_Matches2 fm ON dt.matchID = fm.eKit2 WHERE dt.source = 'FTDNA' AND fm.eKit1 = ?", kitGuid);
                guids.AddRange(trees.Select(x => x.matchID ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }
            else if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                // The kit is identified through DNA_Kits.guid, reached from MH_Match.kitId, not
                // through a column on MH_Match itself.
                var mhTrees = await dbConnection.QueryAsync<MH_Ancestors>(
                    "SELECT DISTINCT a.matchid FROM MH_Ancestors a INNER JOIN MH_Match m ON a.matchid = m.guid INNER JOIN DNA_Kits dk ON m.kitId = dk.Id WHERE dk.guid = ?", kitGuid);
                guids.AddRange(mhTrees.Select(x => x.matchid ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }
            return guids;
        }

        // Returns all Ancestry match group rows that contain a person matching all provided fields
        public async Task<List<CommonAncestorMatchInfo>> GetAncestryMatchesContainingPerson(string testGuid, KSName person)
        {
            // Any failure other than cancellation returns an empty list, so a caller cannot tell
            // "no matches" from "query failed".
            try
            {
                // All six person fields must equal exactly; IFNULL turns a null tree column into
                // '' so it matches an empty field. The person values are spliced into the SQL text
                // while only testGuid is bound to the single ? parameter. DISTINCT keeps one row
                // per match when a tree holds the person more than once.
                var sql = @"SELECT DISTINCT
                    mg.matchGuid AS MatchGuid,
                    coalesce(mp.matchName, mg.matchTestDisplayName) AS DisplayName,
                    mg.sharedCentimorgans AS SharedCm,
                    mg.longestSegmentCentimorgans AS LongestSegmentCm,
                    mg.sharedSegment AS SharedSegments,
                    mg.groupName AS PredictedRelationship
                FROM Ancestry_matchGroups mg
                INNER JOIN Ancestry_matchTrees t ON t.matchid = mg.matchGuid
                LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid
                WHERE mg.testGuid = ?
                  AND IFNULL(t.given, '') = '" + sl(person.Name) + @"'
                  AND IFNULL(t.surname, '') = '" + sl(person.Surname) + @"'
                  AND IFNULL(t.birthdate, '') = '" + sl(person.BirthDate) + @"'
                  AND IFNULL(t.deathdate, '') = '" + sl(person.DeathDate) + @"'
                  AND IFNULL(t.birthplace, '') = '" + sl(person.BirthPlace) + @"'
                  AND IFNULL(t.deathplace, '') = '" + sl(person.DeathPlace) + @"'
                ORDER BY mg.sharedCentimorgans DESC";
                // Column aliases equal CommonAncestorMatchInfo property names, which is how the
                // rows are filled; the display name prefers the profile name from the LEFT JOIN
                // and falls back to matchTestDisplayName.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, testGuid);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not turned into an empty result by the catch-all
                // below.
                throw;
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        // Returns all FTDNA match rows that contain a person matching all provided fields
        public async Task<List<CommonAncestorMatchInfo>> GetFtdnaMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // FTDNA stores no segment count, so SharedSegments is fixed at 0; the relationship
                // prefers the suggested one, and the display name falls back to the kit number.
                // Tree people are reached via DGTree (source 'FTDNA', matchID = eKit2) and then
                // DGIndividual rows whose treeid is that DGTree.Id.
                var sql = @"SELECT DISTINCT
                    m.eKit2 AS MatchGuid,
                    coalesce(m.name, m.eKit2) AS DisplayName,
                    m.totalCM AS SharedCm,
                    m.longestCentimorgans AS LongestSegmentCm,
                    0 AS SharedSegments,
                    coalesce(m.strSuggestedRelationship, m.strRelationshipName) AS PredictedRelationship
                FROM FTDNA_Matches2 m
                INNER JOIN DGTree dt ON dt.source='FTDNA' AND dt.matchID = m.eKit2
                INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source='FTDNA'
                WHERE m.eKit1 = ?
                  AND IFNULL(di.given, '') = '" + sm(person.Name) + @"'
                  AND IFNULL(di.surname, '') = '" + sm(person.Surname) + @"'
                  AND IFNULL(di.birthdate, '') = '" + sm(person.BirthDate) + @"'
                  AND IFNULL(di.deathdate, '') = '" + sm(person.DeathDate) + @"'
                  AND IFNULL(di.birthplace, '') = '" + sm(person.BirthPlace) + @"'
                  AND IFNULL(di.deathplace, '') = '" + sm(person.DeathPlace) + @"'
                ORDER BY m.totalCM DESC";
                // Same single bound parameter as the other person searches: the tester kit
                // compared with eKit1.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, testGuid);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        // Returns all MyHeritage match rows that contain a person matching all provided fields
        public async Task<List<CommonAncestorMatchInfo>> GetMHMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // Only given name, surname, birth date and death date are compared here, so places
                // play no part and two people differing only in place both match.
                var sql = @"SELECT DISTINCT
                    m.matchid AS MatchGuid,
                    m.name AS DisplayName,
                    m.totalCM AS SharedCm,
                    m.largestCM AS LongestSegmentCm,
                    m.num_segments AS SharedSegments,
                    m.estimated_relationship AS PredictedRelationship
                FROM MH_Match m
                INNER JOIN MH_Ancestors a ON a.matchid = m.matchid
                WHERE m.testid = ?
                  AND IFNULL(a.given, '') = '" + sn(person.Name) + @"'
                  AND IFNULL(a.surname, '') = '" + sn(person.Surname) + @"'
                  AND IFNULL(a.birthdate, '') = '" + sn(person.BirthDate) + @"'
                  AND IFNULL(a.deathdate, '') = '" + sn(person.DeathDate) + @"'
                ORDER BY m.totalCM DESC";
                // Results come back ordered by total shared cM, largest first.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, testGuid);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        // Returns all GedMatch match rows whose WikiTree has a person matching all provided fields
        public async Task<List<CommonAncestorMatchInfo>> GetGedmatchMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // GROUP BY kitb with MAX on every other column folds several GM_Match rows or
                // several matching individuals into one row per match kit. Only kits with a
                // non-empty WTNameID can join DGTree, where WikiTree trees are keyed by dt.treeid
                // = WTNameID; gm.gen is returned as the relationship.
                var sql = @"SELECT
                    gm.kitb AS MatchGuid,
                    MAX(gk.name) AS DisplayName,
                    MAX(gm.shared) AS SharedCm,
                    MAX(gm.largest) AS LongestSegmentCm,
                    0 AS SharedSegments,
                    MAX(gm.gen) AS PredictedRelationship
                FROM GM_Match gm
                INNER JOIN GM_Kit gk ON gk.kit_num = gm.kitb AND gk.WTNameID IS NOT NULL AND gk.WTNameID <> ''
                INNER JOIN DGTree dt ON dt.source='WikiTree' AND dt.treeid = gk.WTNameID
                INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source='WikiTree'
                WHERE gm.kita = ?
                  AND IFNULL(di.given, '') = '" + so(person.Name) + @"'
                  AND IFNULL(di.surname, '') = '" + so(person.Surname) + @"'
                  AND IFNULL(di.birthdate, '') = '" + so(person.BirthDate) + @"'
                  AND IFNULL(di.deathdate, '') = '" + so(person.DeathDate) + @"'
                GROUP BY gm.kitb
                ORDER BY MAX(gm.shared) DESC";
                // Ordered by the largest shared value per kit, descending.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, testGuid);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        // Returns Ancestry matches that have a usable tree, with display fields for the tree matching screen
        public async Task<List<CommonAncestorMatchInfo>> GetAncestryMatchesWithUsableTrees(string testGuid)
        {
            try
            {
                // A match is usable when its tree is not flagged with the string 'True' as private
                // and it has at least one Ancestry_matchTrees row. Father and mother are the nodes
                // with relid '2' and '3'; LIMIT 1 takes one if several exist. TRIM drops the stray
                // space when a name part is null, and AllAncestorNames joins every node with '|',
                // e.g. "John Smith|Mary Jones". Birth dates go into the *BirthYear fields as
                // stored, unparsed.
                var sql = @"SELECT
                    mg.matchGuid AS MatchGuid,
                    coalesce(mp.matchName, mg.matchTestDisplayName) AS DisplayName,
                    mg.sharedCentimorgans AS SharedCm,
                    mg.longestSegmentCentimorgans AS LongestSegmentCm,
                    mg.sharedSegment AS SharedSegments,
                    mg.groupName AS PredictedRelationship,
                    coalesce((SELECT COUNT(*) FROM Ancestry_matchTrees mt
                              WHERE mt.matchid = mg.matchGuid), 0) AS TreeNodeCount,
                    (SELECT TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,''))
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '2' LIMIT 1) AS MatchFatherDisplayName,
                    (SELECT mt.birthdate FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '2' LIMIT 1) AS MatchFatherBirthYear,
                    (SELECT TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,''))
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '3' LIMIT 1) AS MatchMotherDisplayName,
                    (SELECT mt.birthdate FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '3' LIMIT 1) AS MatchMotherBirthYear,
                    (SELECT GROUP_CONCAT(TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,'')), '|')
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid) AS AllAncestorNames,
                    mg.paternal,
                    mg.maternal,
                    mg.parentCluster
                FROM Ancestry_matchGroups mg
                LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid
                WHERE mg.testGuid = ?
                  AND IFNULL(mg.matchTreeIsPrivate, '') <> 'True'
                  -- Direct equality (no upper()) so SQLite can use IDX_Ancestry_matchTrees
                  -- on (matchid). Wrapping either side in a function turns the EXISTS
                  -- check into a full scan of Ancestry_matchTrees per match.
                  AND EXISTS (SELECT 1 FROM Ancestry_matchTrees mt
                              WHERE mt.matchid = mg.matchGuid)
                ORDER BY mg.sharedCentimorgans DESC";
                // paternal, maternal and parentCluster carry no alias, so they map onto properties
                // of the same names.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, testGuid);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        /// <summary>
        /// Returns every match for the kit with a tree node count, without any person filter. The
        /// company is trimmed and lower-cased invariantly, so " FTDNA " works and null becomes "",
        /// which falls to the default case.
        /// </summary>
        public async Task<List<CommonAncestorMatchInfo>> GetCommonAncestorMatchInfo(string kitGuid, string company)
        {
            try
            {
                string sql;
                switch ((company ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "ancestry":
                        // The display name falls back finally to matchGuid, so it is filled
                        // whenever the GUID is; TreeNodeCount is the number of matchTrees rows for
                        // that match.
                        sql = "SELECT mg.matchGuid AS MatchGuid, " +
                              "coalesce(mp.matchName, mg.matchTestDisplayName, mg.matchGuid) AS DisplayName, " +
                              "mg.sharedCentimorgans AS SharedCm, mg.longestSegmentCentimorgans AS LongestSegmentCm, " +
                              "mg.sharedSegment AS SharedSegments, mg.groupName AS PredictedRelationship, " +
                              "coalesce((SELECT COUNT(*) FROM Ancestry_matchTrees mt           WHERE mt.matchid = mg.matchGuid), 0) AS TreeNodeCount " +
                              "FROM Ancestry_matchGroups mg " +
                              "LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid " +
                              "WHERE mg.testGuid = ?";
                        break;
                    case "ftdna":
                        // CAST to REAL makes the cM values arrive as floating point; TreeNodeCount
                        // counts DGIndividual rows under any FTDNA, WikiTree or MyHeritage DGTree
                        // whose matchID is the match kit.
                        sql = "SELECT fm.eKit2 AS MatchGuid, fm.Name AS DisplayName, CAST(fm.totalCM AS REAL) AS SharedCm, " +
                              "CAST(fm.longestCentimorgans AS REAL) AS LongestSegmentCm, 0 AS SharedSegments, " +
                              "COALESCE(fm.strSuggestedRelationship, fm.strRelationshipName) AS PredictedRelationship, " +
                              "COALESCE((SELECT COUNT(*) FROM DGIndividual di           INNER JOIN DGTree dt ON di.treeid = dt.Id           WHERE dt.source IN ('FTDNA','WikiTree','MyHeritage')           AND dt.matchID = fm.eKit2), 0) AS TreeNodeCount " +
                              "FROM FTDNA_Matches2 fm WHERE fm.eKit1 = ?";
                        break;
                    case "myheritage":
                        // MyHeritage keeps a tree size on the match row, so no join is needed; a
                        // null size becomes 0.
                        sql = "SELECT matchid AS MatchGuid, name AS DisplayName, totalCM AS SharedCm, " +
                              "largestCM AS LongestSegmentCm, num_segments AS SharedSegments, " +
                              "estimated_relationship AS PredictedRelationship, " +
                              "COALESCE(tree_size, 0) AS TreeNodeCount " +
                              "FROM MH_Match WHERE testid = ?";
                        break;
                    // Both names share one query. INNER JOIN to GM_Kit drops match kits with no
                    // GM_Kit row, while the LEFT JOINs keep matches without a WikiTree tree;
                    // COUNT(di.Id) ignores nulls, so those report 0 nodes.
                    case "gedmatch":
                    case "genesis":
                        // GEDmatch: match rows live in GM_Match keyed by testKitGuid = kita,
                        // and the match's kit number is kitb. GM_Kit gives the display name
                        // and its WikiTree id; a matched person's WikiTree profile lives in
                        // DGIndividual with source 'WikiTree' and treeid = GM_Kit.WTNameID.
                        sql = "SELECT m.kitb AS MatchGuid, MAX(k.name) AS DisplayName, " +
                              "MAX(m.shared) AS SharedCm, MAX(m.largest) AS LongestSegmentCm, " +
                              "0 AS SharedSegments, NULL AS PredictedRelationship, " +
                              "COUNT(di.Id) AS TreeNodeCount " +
                              "FROM GM_Match m " +
                              "INNER JOIN GM_Kit k ON k.kit_num = m.kitb " +
                              "LEFT JOIN DGTree dt ON dt.treeid = k.WTNameID AND dt.source = 'WikiTree' " +
                              "LEFT JOIN DGIndividual di ON di.treeid = dt.Id " +
                              "WHERE m.kita = ? GROUP BY m.kitb";
                        break;
                    // IFNULL makes a missing dnashared give SharedCm 0; for example a stored 0.01
                    // gives 0.01 * 7440 = 74.4.
                    case "23andme":
                        // 23andMe: match rows live in MeAnd23W_Relatives keyed by psid.
                        // The match's 23andMe profile id is ehid; shared amount is
                        // calculated cM (dnashared * 7440). 23andMe matches don't share trees,
                        // so there's nothing for the common-ancestor feature to compare.
                        sql = "SELECT ehid AS MatchGuid, name AS DisplayName, " +
                              "CAST(IFNULL(dnashared, '0') AS REAL) * 7440 AS SharedCm, " +
                              "0 AS LongestSegmentCm, 0 AS SharedSegments, " +
                              "NULL AS PredictedRelationship, 0 AS TreeNodeCount " +
                              "FROM MeAnd23W_Relatives WHERE psid = ?";
                        break;
                    default:
                        // An unknown company returns an empty list without touching the database.
                        return new List<CommonAncestorMatchInfo>();
                }
                // Each SQL text above has exactly one ?, bound to kitGuid whichever branch was
                // taken.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, kitGuid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<CommonAncestorMatchInfo>(); }
        }

        // Returns GedMatch matches that have a WikiTree with an id
        public async Task<List<GmMatchWithWikiTree>> GetGedMatchMatchesWithWikiTree(string kitGuid)
        {
            // upper() on both join columns and on kita makes the matching case-insensitive, with
            // kitGuid upper-cased in C# to meet it; WTId > 0 keeps only kits with a positive
            // WikiTree id. Errors propagate, and a null kitGuid throws.
            return await dbConnection.QueryAsync<GmMatchWithWikiTree>(
                "SELECT m.kitb, k.WTId, k.WTNameID, k.name as KitName " +
                "FROM GM_Match m " +
                "INNER JOIN GM_Kit k ON upper(m.kitb) = upper(k.kit_num) " +
                "WHERE upper(m.kita) = ? AND k.WTId > 0", kitGuid.ToUpper());
        }

        public async Task<List<MatchImportRow>> GetAncestryMatchesForImport()
        {
            try
            {
                // DISTINCT covers all four columns, so one match stored under two display names
                // yields two rows; the constant Company column tags the source. Any failure yields
                // an empty list.
                return await dbConnection.QueryAsync<MatchImportRow>(@"
SELECT DISTINCT
    matchGuid AS MatchGuid,
    matchTestDisplayName AS DisplayName,
    'Ancestry' AS Company,
    testGuid AS TestKitGuid
FROM Ancestry_matchGroups
WHERE matchTestDisplayName IS NOT NULL AND matchTestDisplayName != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        public async Task<List<MatchImportRow>> GetFtdnaMatchesForImport()
        {
            try
            {
                // eKit1 is the tester's kit and eKit2 the match kit, as in the other FTDNA
                // queries.
                return await dbConnection.QueryAsync<MatchImportRow>(@"
SELECT DISTINCT
    eKit2 AS MatchGuid,
    Name AS DisplayName,
    'FTDNA' AS Company,
    eKit1 AS TestKitGuid
FROM FTDNA_Matches2
WHERE Name IS NOT NULL AND Name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        public async Task<List<MatchImportRow>> GetMyHeritageMatchesForImport()
        {
            try
            {
                // TestKitGuid is the empty string because this query takes nothing from MH_Match
                // to name the tester's kit.
                return await dbConnection.QueryAsync<MatchImportRow>(@"
SELECT DISTINCT
    guid AS MatchGuid,
    name AS DisplayName,
    'MyHeritage' AS Company,
    '' AS TestKitGuid
FROM MH_Match
WHERE name IS NOT NULL AND name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        public async Task<List<MatchImportRow>> Get23andMeMatchesForImport()
        {
            try
            {
                // Reads MeAnd23W_Matches, a different table from the MeAnd23W_Relatives one used
                // in GetCommonAncestorMatchInfo, and fills TestKitGuid from loginUsername.
                return await dbConnection.QueryAsync<MatchImportRow>(@"
SELECT DISTINCT
    psid AS MatchGuid,
    Name AS DisplayName,
    '23andMe' AS Company,
    loginUsername AS TestKitGuid
FROM MeAnd23W_Matches
WHERE Name IS NOT NULL AND Name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>Returns the WikiTree profile (DGIndividual rows) linked to a GEDmatch kit via GM_Kit.</summary>
        public async Task<List<DGIndividual>> GetGedmatchWikiTreeForMatch(string gedmatchKitNum)
        {
            try
            {
                // The kit number is compared case-insensitively; every individual in the linked
                // WikiTree tree is returned, not only its root person.
                string sql = "SELECT di.* FROM DGIndividual di " +
                    "INNER JOIN DGTree dt ON dt.Id = di.treeid AND dt.source = 'WikiTree' " +
                    "INNER JOIN GM_Kit gk ON gk.WTNameID = dt.treeid " +
                    "WHERE upper(gk.kit_num) = upper(?) AND di.source = 'WikiTree'";
                return await dbConnection.QueryAsync<DGIndividual>(sql, gedmatchKitNum);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<DGIndividual>(); }
        }

        /// <summary>Returns WikiTree profile rows linked to the requested GEDmatch kits via GM_Kit.</summary>
        public async Task<List<DGIndividual>> GetGedmatchWikiTreeForMatches(List<string> gedmatchKitNums)
        {
            // Null or empty input returns at once without querying.
            if (gedmatchKitNums == null || gedmatchKitNums.Count == 0)
                return new List<DGIndividual>();

            // Each kit number is upper-cased, has single quotes doubled and is wrapped in quotes,
            // e.g. ["a1", "O'B"] becomes 'A1','O''B'. The IN test compares to kit_num without
            // upper(), so only kit numbers stored in upper case are found.
            var kitList = string.Join(",", gedmatchKitNums.Select(g => "'" + g.ToUpperInvariant().Replace("'", "''") + "'"));
            // The matchid alias tags each row with its kit number so callers can group rows per
            // kit. relid is forced to '1' for the person whose personId equals the tree's WikiTree
            // id, making the profile owner the root; other rows keep their stored relid.
            string sql =
                "SELECT di.*, gk.kit_num AS matchid, " +
                "CASE WHEN di.personId = dt.treeid THEN '1' ELSE di.relid END AS relid " +
                "FROM GM_Kit gk " +
                "INNER JOIN DGTree dt ON dt.treeid = gk.WTNameID AND dt.source = 'WikiTree' " +
                "INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source = 'WikiTree' " +
                "WHERE gk.kit_num IN (" + kitList + ") " +
                "ORDER BY gk.kit_num";
            // No bound parameters, as the whole filter is in the SQL text; no catch here, so
            // failures reach the caller.
            return await dbConnection.QueryAsync<DGIndividual>(sql);
        }

        /// <summary>Returns GEDmatch match rows from GM_Match join GM_Kit for import (Match dialog with GEDmatch column).</summary>
        public async Task<List<MatchImportRow>> GetGedMatchMatchesForImport()
        {
            try
            {
                // Rows are tagged 'GEDMatch' as Company; kita is the tester kit and kitb the match
                // kit.
                return await dbConnection.QueryAsync<MatchImportRow>(@"SELECT DISTINCT m.kitb AS MatchGuid, k.name AS DisplayName, 'GEDMatch' AS Company, m.kita AS TestKitGuid FROM GM_Match m INNER JOIN GM_Kit k ON k.kit_num = m.kitb WHERE k.name IS NOT NULL AND k.name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>
        /// Loads every tree row of every match with no filter, so the result grows with the whole
        /// table.
        /// </summary>
        public async Task<List<Ancestry_matchTrees>> GetMatchTreeData()
        {
            string sql = "select * from Ancestry_matchTrees";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(sql);
        }

        // Returns tree data for a specific set of match GUIDs
        public async Task<List<Ancestry_matchTrees>> GetMatchTreeForMatches(List<string> matchGuids)
        {
            // Null or empty input returns at once without querying.
            if (matchGuids == null || matchGuids.Count == 0)
                return new List<Ancestry_matchTrees>();

            // GUIDs are upper-cased and quote-doubled, then compared directly with matchid, which
            // finds the rows because AddMatchTreeItem and AddMatchTreeItems store matchid
            // upper-cased.
            var guidList = string.Join(",", matchGuids.Select(g => "'" + g.ToUpper().Replace("'", "''") + "'"));
            // Ordered by matchid then relid so each match's nodes arrive together.
            string sql = "select * from Ancestry_matchTrees where matchid in (" + guidList + ") order by matchid, relid";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(sql);
        }

        /// <summary>
        /// Resolves FTDNA / WikiTree / MyHeritage DGTree.basePersonId per match (for relid anchoring).
        /// </summary>
        public async Task<Dictionary<string, string>> GetFtdnaTreeBaseIdsForMatches(List<string> matchGuids)
        {
            // Keys ignore case, so callers can look up a GUID in any casing.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (matchGuids == null || matchGuids.Count == 0)
                return result;

            // Unlike the Ancestry and MyHeritage lists, these GUIDs are not upper-cased, so they
            // must match DGTree.matchID as stored.
            var guidList = string.Join(",", matchGuids.Select(g => "'" + g.Replace("'", "''") + "'"));
            string sql =
                "SELECT matchID, basePersonId FROM DGTree WHERE source IN ('FTDNA','WikiTree','MyHeritage') AND matchID IN (" + guidList + ")";
            // When a match has trees from several sources, the first row returned wins and later
            // ones are skipped; a null basePersonId is stored as an empty string.
            foreach (DGTree t in await dbConnection.QueryAsync<DGTree>(sql))
            {
                // Rows without a matchID cannot be keyed and are skipped.
                if (string.IsNullOrEmpty(t.matchID)) continue;
                if (!result.ContainsKey(t.matchID))
                    result[t.matchID] = t.basePersonId ?? string.Empty;
            }

            return result;
        }

        // Returns FTDNA tree data for a specific set of match GUIDs (eKit2)
        public async Task<List<DGIndividual>> GetFtdnaTreeForMatches(List<string> matchGuids)
        {
            if (matchGuids == null || matchGuids.Count == 0)
                return new List<DGIndividual>();

            // GUIDs keep their case and only have single quotes doubled before being placed in the
            // IN list.
            var guidList = string.Join(",", matchGuids.Select(g => "'" + g.Replace("'", "''") + "'"));
            // The root person gets relid '1': for WikiTree, the person whose personId equals the
            // tree id; for other sources, the person matching a non-empty basePersonId. All other
            // rows keep their stored relid, and matchid is taken from DGTree so each row names its
            // match.
            string sql =
                "SELECT di.*, dt.matchID as matchid, " +
                "CASE WHEN dt.source = 'WikiTree' AND di.personId = dt.treeid THEN '1' " +
                "WHEN dt.source <> 'WikiTree' AND dt.basePersonId IS NOT NULL AND dt.basePersonId <> '' AND di.personId = dt.basePersonId THEN '1' " +
                "ELSE di.relid END as relid " +
                "FROM DGIndividual di INNER JOIN DGTree dt ON di.treeid = dt.Id " +
                "WHERE dt.source IN ('FTDNA','WikiTree','MyHeritage') AND dt.matchID IN (" + guidList + ") " +
                "ORDER BY dt.matchID";
            return await dbConnection.QueryAsync<DGIndividual>(sql);
        }

        // Returns MH_Ancestors rows (the MH tree rows) for the given match guids.
        public async Task<List<MH_Ancestors>> GetMHTreeForMatches(List<string> matchGuids)
        {
            if (matchGuids == null || matchGuids.Count == 0)
                return new List<MH_Ancestors>();

            // Both sides are upper-cased, so the lookup ignores the case stored in
            // MH_Ancestors.matchid.
            var guidList = string.Join(",", matchGuids.Select(g => "'" + g.ToUpper().Replace("'", "''") + "'"));
            // The INNER JOIN to MH_Tree drops ancestor rows whose TreeId has no MH_Tree row.
            string sql =
                "SELECT a.* FROM MH_Ancestors a INNER JOIN MH_Tree t ON t.Id = a.TreeId " +
                "WHERE upper(a.matchid) IN (" + guidList + ") ORDER BY a.matchid";
            return await dbConnection.QueryAsync<MH_Ancestors>(sql);
        }

        /// <summary>
        /// A profile already stored under the same guid leaves the table unchanged. If the
        /// existence check itself fails, the error is logged and the insert still runs; a null guid
        /// throws before any of this.
        /// </summary>
        public async Task AddAncestryProfile(Ancestry_Profiles profile)
        {
            // The guid is normalised (quotes removed, upper-cased) before the existence check, and
            // the same value is written back onto profile so that the stored row matches later
            // upper(guid) lookups.
            string strId = profile.guid.Replace("\"", string.Empty).ToUpper();
            profile.guid = strId;
            try
            {
                string sql = "select COUNT(*) from Ancestry_Profiles where upper(guid)=? limit 1";
                // LIMIT 1 limits the single result row, not the count, so existing can exceed 1.
                int existing = await dbConnection.ExecuteScalarAsync<int>(sql, strId);
                if (existing > 0)
                    return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Logging instead of rethrowing lets the insert below run even when the check
                // fails.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            
            // Outside any try, so an insert failure reaches the caller.
            await dbConnection.InsertAsync(profile);
        }

        // Delete all matchTree rows for a given match guid (used before re-scraping a match tree)
        public async Task DeleteMatchTreeData(string matchGuid)
        {
            // upper() on the column removes the match's rows whatever case they were stored in.
            await dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchTrees WHERE upper(matchid)=?", matchGuid.ToUpper());
        }

        // Returns true if the match has tree data in Ancestry_matchTrees
        // matchGuid: the match we are checking for a tree
        public async Task<bool> HasUserTree(string matchGuid)
        {
            // Using upper() on the column means this lookup cannot use an index on matchid.
            var items = await dbConnection.QueryAsync<Ancestry_matchTrees>(
              "SELECT Id FROM Ancestry_matchTrees WHERE upper(matchid) = upper(?) LIMIT 1",
              matchGuid);
            // True when at least one tree row exists; the query returns only the Id column.
            return items.Count > 0;
        }

        /// <summary>
        /// When the scraper finds a tree for the kit owner (often in ProcessMatchGroups), persist treeId on Ancestry_Profiles
        /// so the matches grid tree icon stays green — profileCache snapshots are not persisted.
        /// </summary>
        public async Task AncestryUpdateProfileTreeId(string testGuid, string treeId)
        {
            // If no profile row has this guid, nothing is updated and no row is created.
            await dbConnection.ExecuteAsync(
                "UPDATE Ancestry_Profiles SET treeId = ? WHERE upper(guid) = ?",
                treeId,
                testGuid.ToUpper());
        }

        // Inserts a set of match tree nodes
        public async Task AddMatchTreeItems(List<Ancestry_matchTrees> items)
        {
            // An empty list does nothing. Each item is its own statement; loginUsername and sync
            // are written as the item holds them, whereas AddMatchTreeItem sets them itself. A row
            // that collides on a unique constraint of the table is replaced.
            foreach (var item in items)
            {
                // A null matchid becomes an empty string; the normalised value is used only for
                // the insert and is not written back onto item.
                string strMatchId = (item.matchid ?? "").Replace("\"", string.Empty).ToUpper();
                await dbConnection.ExecuteAsync(
                    "INSERT OR REPLACE INTO Ancestry_matchTrees (matchid, personId, surname, given, subjectGender, birthdate, birthplace, deathdate, deathplace, fatherId, motherId, source, created_date, relid, loginUsername, sync) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    strMatchId, item.personId, item.surname, item.given, item.subjectGender, item.birthdate, item.birthplace,
                    item.deathdate, item.deathplace, item.fatherId, item.motherId, item.source, item.created_date, item.relid,
                    item.loginUsername, item.sync);
            }
        }

        // Inserts a match tree node, skipping duplicates
        public async Task AddMatchTreeItem(Ancestry_matchTrees item)
        {
            // A null matchid throws here, before any database call.
            string strId = item.matchid.Replace("\"", string.Empty).ToUpper();
            item.matchid = strId;

            // check for duplicate by matchid + personId
            try
            {
                // First rule: if this match already has this personId, the item is skipped
                // entirely, even when its relid differs from the stored one.
                string sql = "select COUNT(*) from Ancestry_matchTrees where upper(matchid)=? and personid=? limit 1";
                int existing = await dbConnection.ExecuteScalarAsync<int>(sql, strId, item.personId);
                if (existing > 0)
                    return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }

            // remove existing entry for same match + relid so we always use the latest
            try
            {
                // Second rule: a row for the same match and relid but a different person is
                // deleted, so each relid holds at most one person per match. For example, father
                // relid '2' stored as person A, then person B arriving with relid '2', leaves only
                // B.
                string sqlRel = "select COUNT(*) from Ancestry_matchTrees where upper(matchid)=? and relid=? limit 1";
                int existingRel = await dbConnection.ExecuteScalarAsync<int>(sqlRel, strId, item.relid);
                if (existingRel > 0)
                    await dbConnection.ExecuteAsync("delete from Ancestry_matchTrees where upper(matchid)=? and relid=?", strId, item.relid);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }

            // Every row inserted here is stamped with the class's Username and sync "0", whatever
            // the item carried.
            item.loginUsername = Username;
            item.sync = "0";
            try
            {
                // Insert failures are logged, not thrown; after the delete above, a failed insert
                // leaves that relid with no row.
                await dbConnection.InsertAsync(item);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
        }

        // Sets treeRunDate to today on the match group so the tree scraper won't re-process it
        public async Task UpdateAncestryTree(string matchGuid)
        {
            // The column is compared without upper(), so only match groups whose matchguid is
            // stored in upper case get updated. SQLite's date('now') gives the current UTC date as
            // YYYY-MM-DD.
            matchGuid = matchGuid.ToUpper();
            string sql = "update Ancestry_matchGroups set treeRunDate=date('now') where matchguid=?";
            await dbConnection.ExecuteAsync(sql, matchGuid);
        }

    }
}
