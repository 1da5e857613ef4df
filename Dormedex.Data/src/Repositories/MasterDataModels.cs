/*
 * Declares three immutable records made only of strings, so instances compare equal whenever all
 * their fields match.
 */
namespace Dormedex.Data.Repositories;

public sealed record SameNodeDecision(
    string AliasKey,
    string CanonicalKey,
    string AliasDisplay,
    string CanonicalDisplay,
    string Date);

/// <summary>
/// Years and Date are plain strings, so this type enforces no format on them.
/// </summary>
public sealed record TreeNodeIdentity(
    string MergeKey,
    string Provider,
    string ExternalId,
    string DisplayName,
    string Years,
    string Date);

public sealed record SurnameVariant(
    string Primary,
    string Alternate,
    string Source,
    string Date);
