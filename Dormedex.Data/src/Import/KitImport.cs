using Dapper;
using Dormedex.Core;
using Microsoft.Extensions.Logging;

namespace Dormedex.Data.Import;

/// <summary>One inbound kit-tree row: the hoster's tree for one match, stored
/// verbatim.</summary>
/// <remarks>Unlike <see cref="TreeImporter.GdbRow"/> this is keyed by kit_key (not
/// <c>row</c>).</remarks>
public sealed record KitTreeRow(
    string MatchKey,
    int Seq)
{
    /// <summary>
    /// Every detail column is optional, so a row may carry nothing beyond MatchKey and Seq.
    /// </summary>
    public string? Name { get; init; }

    public string? Surname { get; init; }

    /// <summary>
    /// Null means the row gave no year; zero would be stored as a real year, not as absence.
    /// </summary>
    public int? BirthYear { get; init; }

    public string? BirthPlace { get; init; }

    /// <summary>
    /// Null means the row gave no death year, the same as for BirthYear.
    /// </summary>
    public int? DeathYear { get; init; }

    public string? DeathPlace { get; init; }
}

/// <summary>The parsed, reconciled self-describing kit JSON, ready to
/// import.</summary>
public sealed record KitImport(
    int Source,
    long OwnerId,
    long ProfileId)
{
    /// <summary>The hoster's person/owner matches; keyed by kit_key.</summary>
    public IReadOnlyList<KitMatch> Matches { get; init; } = Array.Empty<KitMatch>();

    /// <summary>Owner-level ICW rows (deduplicated at the importer).</summary>
    public IReadOnlyList<KitIcw> Icws { get; init; } = Array.Empty<KitIcw>();

    /// <summary>Segments, referencing a match by kit_key.</summary>
    public IReadOnlyList<KitSegment> Segments { get; init; } = Array.Empty<KitSegment>();

    /// <summary>Per-match trees, referencing a match by kit_key.</summary>
    public IReadOnlyList<KitTreeRow> Trees { get; init; } = Array.Empty<KitTreeRow>();
}

/// <summary>The owner identity the sender declared in the kit header — the one
/// thing the receiver cannot derive (which tester a batch of kits belongs to).</summary>
public readonly record struct KitOwner(
    long OwnerId,
    long ProfileId,
    bool PersonCreated);

/// <summary>What one <see cref="KitImportWriter.ImportAsync"/> call did. The per-entity
/// inserted/existing pairs are from the dedup primitives (the honest "N new, M
/// already here"); <see cref="SegmentUserDataCarried"/> counts segments whose
/// preserved user columns were carried verbatim from the files.</summary>
public sealed class KitImportCounts
{
    /// <summary>
    /// Public fields rather than properties, so an importer can bump them with ++ or pass them by
    /// ref; a fresh instance starts every tally at zero.
    /// </summary>
    public int PersonsInserted;
    public int PersonsExisting;
    public int MatchRows;
    public int OwnerIcwInserted;
    public int OwnerIcwExisting;
    public int IcwInserted;
    public int IcwExisting;
    public int SegmentsInserted;
    public int SegmentUserDataCarried;
    public int AhnentafelRows;
    public int MatchesWithTrees;
    public int LockedTreesSkipped;
    public int LinksAdded;
}

/// <summary>One inbound kit-push duplicate-guard row.</summary>
public sealed record KitPushRecord(
    int MatchSource,
    string KitKey,
    long ProfileId,
    string GatherFingerprint,
    string PushedAt,
    string ClientVersion);
