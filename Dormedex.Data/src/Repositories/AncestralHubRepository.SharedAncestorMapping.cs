/*
 * Converts a dynamic query row into a SharedAncestor, mapping the row's generation columns to path
 * lengths, the two GUID columns to person GUIDs and an integer flag to IsMrca.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dormedex.Core.Ahnentafel;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Represents a line item in a common ancestor path,
/// adapted for PersonGuid-based separate databases.
/// </summary>
public class SharedAncestor
{
    public SharedAncestor()
    {
    }

    /// <summary>
    /// Fills only the identity, path and MRCA fields; AhnenNumber, the GUIDs, the years and Date
    /// keep their defaults unless set afterwards.
    /// </summary>
    public SharedAncestor(string wikiTreeId, string? relativeName, int pathToPersonA, int pathToPersonB, bool isMrca)
    {
        WikiTreeId = wikiTreeId;
        RelativeName = relativeName;
        PathToPersonA = pathToPersonA;
        PathToPersonB = pathToPersonB;
        IsMrca = isMrca;
    }

    public string WikiTreeId { get; set; } = "";
    public string? RelativeName { get; set; }
    public int AhnenNumber { get; set; }
    public int PathToPersonA { get; set; }
    public int PathToPersonB { get; set; }
    public string PersonGuidA { get; set; } = "";
    public string PersonGuidB { get; set; } = "";
    public int? BirthYear { get; set; }
    public int? DeathYear { get; set; }
    public string? Date { get; set; }
    public bool IsMrca { get; set; }
}

/// <summary>
/// Provides methods for finding shared ancestors between two people,
/// adapted to work with WikiTreeID-based Ahnentafel databases.
/// </summary>
public sealed partial class AncestralHubRepository
{
    /// <summary>
    /// GenerationA and GenerationB become PathToPersonA and PathToPersonB, and IsMrca is any
    /// nonzero value (1 gives true, 0 false). A null RelativeName becomes an empty string, Date is
    /// null unless ComputeDate is a string, and AhnenNumber stays 0.
    /// </summary>
    private static SharedAncestor ToSharedAncestor(dynamic r)
    {
        return new SharedAncestor(
            (string)r.WikiTreeId ?? "",
            (string)r.RelativeName ?? "",
            SqlConvert.Int(r.GenerationA),
            SqlConvert.Int(r.GenerationB),
            SqlConvert.Long(r.IsMrca) != 0)
        {
            PersonGuidA = (string)r.GuidA ?? "",
            PersonGuidB = (string)r.GuidB ?? "",
            BirthYear = SqlConvert.NullableInt(r.BirthYear),
            DeathYear = SqlConvert.NullableInt(r.DeathYear),
            Date = r.ComputeDate as string
        };
    }
}
