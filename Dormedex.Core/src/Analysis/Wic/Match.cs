using System.Collections.Generic;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Represents a match between two individuals with detailed genetic information.
    /// </summary>
    public class Match
    {
        /// <summary>
        /// The number of centimorgans (cM) shared between two individuals.
        /// Centimorgans are a measure of genetic distance used in genetic genealogy to estimate the amount of DNA shared due to a common ancestor.
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public double SharedCentimorgans { get; set; }

        /// <summary>
        /// The number of shared segments between two individuals.
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public int SharedSegments { get; set; }

        /// <summary>
        /// The length of the longest continuous segment of DNA shared between two individuals.
        /// If there were no shared segments, this would be 0.
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public double LongestBlock { get; set; }

        /// <summary>
        /// Indicates whether the family tree linked to the match is private or public.
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public bool TreePrivate { get; set; }

        /// <summary>
        /// Size of the match's tree.
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public int TreeSize { get; set; }

        /// <summary>
        /// Link to the match's tree
        /// Require updating via UpdateGedmatchAttributes.
        /// </summary>
        public string TreeUrl { get; set; } = string.Empty;

        /// <summary>
        /// Indicates whether there are common ancestors identified between the two individuals.
        /// </summary>
        public bool HasCommonAncestors { get; set; }

        /// <summary>
        /// The names of the common ancestors, if any.
        /// </summary>
        public List<string> CommonAncestors { get; set; } = new List<string>();

        /// <summary>
        /// MatchName
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Matched GUID that identifies the matched person.
        /// </summary>
        public string TestGuid { get; set; } = string.Empty;

        /// <summary>
        /// Absolute match URL.
        /// </summary>
        public string MatchUrl { get; set; } = string.Empty;

        /// <summary>
        /// Indicates if the match has been starred.
        /// Require updating via UpdateGedmatchAttributes
        /// </summary>
        public bool Starred { get; set; }

        /// <summary>
        /// Admin note
        /// </summary>
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// The tags, if any are applied to the match.
        /// </summary>
        public List<int> TagIds { get; set; } = new List<int>();

        /// <summary>
        /// Indicates if the match has any hints.
        /// </summary>
        public bool HasHint { get; set; }

        /// <summary>
        /// Indicates whether this match is on the paternal line.
        /// </summary>
        public bool Paternal { get; set; }

        /// <summary>
        /// Indicates whether this match is on the maternal line.
        /// </summary>
        public bool Maternal { get; set; }
    }
}
