/*
 * Bundles six integer counts, such as trees compared and hubs, into one immutable result value.
 */
namespace Dormedex.Data.Ancestry;

/// <summary>
/// As a readonly record struct it compares by value, and its fields cannot change after
/// construction.
/// </summary>
public readonly record struct CommonAncestorRunResult(
  int TreesCompared,
  int PromotedAncestors,
  int Hubs,
  int CommonAncestorPairs,
  int MrcaPairs,
  int RelationshipEdges);
