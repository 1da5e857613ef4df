namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Represents a single ancestor row from a match's tree. Rows are compared by reference, so
    /// two rows with the same names stay separate keys.
    /// </summary>
    public class CL_Ancestor
    {
        /// <summary>The match (test GUID) whose tree holds this ancestor.</summary>
        public string? MatchID { get; set; }

        public string? Surname { get; set; }

        public string? Given { get; set; }

        public string? BirthDate { get; set; }

        public string? DeathDate { get; set; }
    }
}
