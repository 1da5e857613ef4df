using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Result of a complete WIC analysis pipeline.
    /// Contains all data needed for downstream services (HTML report, quality metrics, chart rendering).
    /// </summary>
    public class WicClusterResult
    {
        /// <summary>Tree-based primary clusters (WicClusterNode bottom-up merges).</summary>
        public List<Node> PrimaryClusters { get; set; } = new();

        /// <summary>Tree-based superclusters (WicClusterNode over primary clusters).</summary>
        public List<Supercluster> Superclusters { get; set; } = new();

        /// <summary>Matches with overlap counts for distance calculations.</summary>
        public List<ClusterableMatch> ClusterableMatches { get; set; } = new();

        /// <summary>All leaves ordered by approximate clustering structure.</summary>
        public List<LeafNode> OrderedLeaves { get; set; } = new();

        /// <summary>Per-match chromatin correlation coords (overlap-filtered).</summary>
        public ConcurrentDictionary<int, float[]> CorrelationMatrix { get; set; } = new();

        /// <summary>Cluster number per leaf (0-based, -1 = not in any), parallel to OrderedLeaves.</summary>
        public List<int> ClusterAssignments { get; set; } = new();

        /// <summary>Supercluster number per leaf (0-based, -1 = not in any), parallel to OrderedLeaves.</summary>
        public List<int> SuperclusterAssignments { get; set; } = new();

        /// <summary>ICW shared cM lookup: (MatchID, ICWID) bidirectional → cM.</summary>
        public Dictionary<(string, string), decimal> IcwSharedCmLookup { get; set; } = new();

        /// <summary>
        /// Ancestor → display strings: MatchIDs overlay.
        /// </summary>
        public Dictionary<(string M1, string M2), List<string>> AncestorOverlay { get; set; } = new();

        /// <summary>
        /// Maps each ancestor to the parallel match name, ID and cluster lists of the matches tied
        /// to it; replaced wholesale when the ancestor overlay is built.
        /// </summary>
        public Dictionary<CL_Ancestor, AncestorStatEntry> CompactAncestors { get; set; } = new();

        /// <summary>Raw matches keyed by GUID — for Cluster table rows and paint color lookup.</summary>
        public Dictionary<string, CL_Match> RawMatches { get; set; } = new();

        /// <summary>Lookup from ClusterableMatch.Index → match data for overlay matching.</summary>
        public Dictionary<int, ClusterableMatch> MatchesByIndex { get; set; } = new();

        /// <summary>
        /// Pre-computed cluster analysis statistics for HTML report generation.
        /// Populated during pipeline execution.
        /// </summary>
        public ClusterStats? Stats { get; set; }

        /// <summary>
        /// Number of matches that survived the overlap filter.
        /// </summary>
        public int MatchCount => OrderedLeaves.Count;
    }


    /// <summary>
    /// Holds three lists that must stay the same length and in the same order, one entry per
    /// overlay match, so index i in each refers to the same match.
    /// </summary>
    public class AncestorStatEntry
    {
        /// <summary>
        /// Parallel list of match names (empty string if null).
        /// </summary>
        public List<string> MatchNames { get; } = new List<string>();

        /// <summary>
        /// Parallel list of match IDs.
        /// </summary>
        public List<string> MatchIDs { get; } = new List<string>();

        /// <summary>
        /// Parallel list of cluster numbers (as string).
        /// </summary>
        public List<string> ClusterNumbers { get; } = new List<string>();

        /// <summary>
        /// Comma-joined cluster numbers, sorted numerically.
        /// </summary>
        public string ClusterList
        {
            // Any exception while building the list yields an empty string instead of propagating
            // to the report code.
            get
            {
                // Numeric ordering is used because string ordering would put "10" before "9".
                try
                {
                    // Unparseable cluster numbers sort as 0 rather than being dropped, so the
                    // output always has one entry per ClusterNumbers item; for example "3", "x",
                    // "12" gives "0, 3, 12".
                    return string.Join(", ",
                        ClusterNumbers
                            .Select(x => int.TryParse(x, out var n) ? n : 0)
                            .OrderBy(x => x)
                            .Select(x => x.ToString()));
                }
                catch { return string.Empty; }
            }
        }
    }

    /// <summary>
    /// Represents a single ICW shared-match link row.
    /// Columns: MatchID / ICWID / ICWSharedCM.
    /// </summary>
    public class CL_ICW
    {
        /// <summary>
        /// Primary match identifier (test GUID).
        /// </summary>
        public string? MatchID { get; set; }

        /// <summary>
        /// The other end of the shared-match link (test GUID).
        /// </summary>
        public string? ICWID { get; set; }

        /// <summary>
        /// Shared centimorgans between MatchID and ICWID.
        /// </summary>
        public decimal ICWSharedCM { get; set; }
    }

    /// <summary>
    /// Represents a single match row.
    /// </summary>
    public class CL_Match
    {
        /// <summary>
        /// Stays null until BuildAdminName runs, so AdminName falls back to Name until then.
        /// </summary>
        private string? _adminName;

        /// <summary>
        /// Test GUID — match test identifier.
        /// Column T.
        /// </summary>
        public string? MatchID { get; set; }

        /// <summary>
        /// Match name as displayed.
        /// Column U.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Shared centimorgan value — the one that actually gets compared.
        /// Column V.
        /// </summary>
        public decimal SharedCM { get; set; }

        /// <summary>
        /// URL of the match's tree.
        /// Column W.
        /// </summary>
        public string? TreeURL { get; set; }

        /// <summary>
        /// Match comparison URL.
        /// Column X.
        /// </summary>
        public string? MatchURL { get; set; }

        /// <summary>
        /// Whether the match's tree is private ("Y"/"N").
        /// Column Y.
        /// </summary>
        public string? TreePrivate { get; set; }

        /// <summary>
        /// Administrator of the match's test.
        /// Column Z.
        /// </summary>
        public string? Admin { get; set; }

        /// <summary>
        /// Any notes written about this match.
        /// Column AA.
        /// </summary>
        public string? Notes { get; set; }

        // --- Optional columns (blank for VCF-based data) ---

        /// <summary>
        /// Number of shared segments.
        /// Blank for VCF data.
        /// </summary>
        public int SharedSegments { get; set; }

        /// <summary>
        /// Longest single segment in cM.
        /// Blank for VCF data.
        /// </summary>
        public decimal LongestBlock { get; set; }

        /// <summary>
        /// Number of profiles connected within the match's tree.
        /// Blank for VCF data.
        /// </summary>
        public int TreeSize { get; set; }

        /// <summary>
        /// Whether the match has been starred ("Y"/"N").
        /// </summary>
        public string? Starred { get; set; }

        /// <summary>
        /// Whether matched person has a genealogical hint ("Y"/"N").
        /// </summary>
        public string? HasHint { get; set; }

        /// <summary>
        /// Whether the match is on the paternal line.
        /// </summary>
        public bool Paternal { get; set; }

        /// <summary>
        /// Whether the match is on the maternal line.
        /// </summary>
        public bool Maternal { get; set; }

        /// <summary>
        /// Cluster-input admin name, as built by <see cref="BuildAdminName"/>; falls back to Name, then empty.
        /// Logic:
        ///   - If Name is empty → ""
        ///   - Else if Name.Length &lt; 10 &amp;&amp; Admin non-empty → $"{Name}(m:{Admin})"
        ///   - Else → Name
        /// </summary>
        public string AdminName => _adminName ?? Name ?? string.Empty;

        /// <summary>
        /// Build the admin name from Name and Admin.
        /// Names shorter than 10 chars get the admin as suffix.
        /// </summary>
        public void BuildAdminName()
        {
            // A null or empty Name always gives an empty admin name, even when Admin is set.
            if (string.IsNullOrEmpty(Name))
            {
                _adminName = string.Empty;
                return;
            }
            // Only names under 10 characters get the admin suffix; for example Name "Ann" with
            // Admin "Bob" gives "Ann(m:Bob)", while a 10-character name is kept as is.
            _adminName = Name.Length < 10 && !string.IsNullOrEmpty(Admin)
                ? $"{Name}(m:{Admin})"
                : Name;
        }
    }
}
