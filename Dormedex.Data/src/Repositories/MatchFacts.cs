/*
 * Carries persisted match evidence: a read-only list of per-kit facts, plus optional profile text
 * and two counts that are set only at initialization.
 */
using System.Collections.Generic;

namespace Dormedex.Data.Repositories;

/// <summary>
/// Read-only persisted match evidence.
/// </summary>
public sealed record MatchFacts(IReadOnlyList<KitMatchFact> Kits)
{
    public string? ManagedBy { get; init; }

    public string? Surnames { get; init; }

    public string? MaternalHaplogroup { get; init; }

    public string? PaternalHaplogroup { get; init; }

    /// <summary>
    /// Defaults to zero when not set, so a missing count looks the same as a real zero, unlike the
    /// nullable string fields.
    /// </summary>
    public int TreePeople { get; init; }

    public int SharedMatches { get; init; }
}
