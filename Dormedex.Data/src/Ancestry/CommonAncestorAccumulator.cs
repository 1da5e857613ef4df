using System.Text.Json.Serialization;

namespace Dormedex.Data.Ancestry;

// One bidirectional relationship pair recorded from a single tree
public record AncestorRelationship(
  string TreeId,
  string ThrowawayId,
  string IndividualId,
  StarterIndividual IndividualA,
  StarterIndividual IndividualB,
  string? CommonAncestorId,
  CommonAncestor? CommonAncestor,
  StarterIndividual? IndividualAFather,
  StarterIndividual? IndividualAMother,
  StarterIndividual? IndividualBFather,
  StarterIndividual? IndividualBMother);

// Ancestor who appears in more than one file in the tree — likely someone all
// parties were looking for, or their parents or spouse
public record AncestorCandidate(
  string PathIndividualId,
  string PathIndividualName,
  string PathIndividualBirthDate,
  string PathIndividualBirthPlace,
  string PathIndividualDeathDate,
  string PathIndividualDeathPlace,
  string StarterIndividualId, // starter if parent, kin if spouse, if false then individual is shared ancestor
  StarterIndividual Father,
  StarterIndividual Mother,
  bool PathIndividualIsSpouse,
  int TreeFrequency,
  int PathFrequency,
  int FatherFrequency,
  int MotherFrequency);

/// <summary>
/// Pairs one of your DNA kits with a match's kit and the individual recorded as their closest
/// common ancestor. MrcaId repeats that individual's id so callers can key or compare on a string
/// without opening MrcaPerson.
/// </summary>
public record MrcaPair(
  string YourDnaKitId,
  string MatchDnaKitId,
  CommonAncestor MrcaPerson,      // the MRCA individual
  string MrcaId,                  // redundant but handy
  object? Analysis,               // set this if you want to include things like ancestral paths
  double BestStat);

/// <summary>
/// Collects every result of a comparison run in lists owned by this instance. Only the getters are
/// exposed, so callers add to or clear the collections in place but cannot swap them out; each
/// collection always starts empty.
/// </summary>
public class CommonAncestorAccumulator {
  // --- per-tree raw data (bounded: one pair per user, clipped) -------------
  public List<AncestorRelationship> Relationships { get; } = new();

  // --- per-user summary (bounded: one edge per partner) --------------------
  public List<RelationshipEdge> RelationshipEdges { get; } = new();

  // --- promoted ancestors (derived; only shared ones) ----------------------
  public List<AncestorCandidate> PromotedAncestors { get; } = new();

  // --- stop list for "hub" individuals --------------------------------------
  public LocalIdSet Hubs { get; } = new();

  // --- MRCA matrix ----------------------------------------------------------
  public List<MrcaPair> MrcaPairs { get; } = new();
}
