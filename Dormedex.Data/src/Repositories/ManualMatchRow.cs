namespace Dormedex.Data.Repositories;

/// <summary>
/// Dapper POCO for ManualMatchesDb.manual_match. All 12 columns.
/// Manual matches have no KitSource/KitKey-uniqueness constraint (unlike
/// Csv/FtdnaRosterRow) — multiple manual rows can share a (KitSource, KitKey)
/// pair in principle, so MatchKey must carry the Guid itself to stay unique.
/// </summary>
public sealed record ManualMatchRow
{
    /// <summary>
    /// Only these four are required; the rest are init-only and stay null or zero unless set.
    /// </summary>
    public ManualMatchRow(string Guid, int KitSource, string KitKey, string DisplayName)
    {
        this.Guid = Guid;
        this.KitSource = KitSource;
        this.KitKey = KitKey;
        this.DisplayName = DisplayName;
        // TreeSource is non-nullable, so it starts as "NONE", the first listed value; an object
        // initializer can still replace it.
        TreeSource = "NONE";
    }

    public string Guid { get; init; }
    public int KitSource { get; init; }
    public string KitKey { get; init; }
    public string DisplayName { get; init; }
    public string? PersonGuid { get; init; }
    public double SharedCm { get; init; }

    /// <summary>NONE | WIKITREE | FTDNA_MATCHED_TREE.</summary>
    public string TreeSource { get; init; }
    public string? TreeKey { get; init; }
    public string? WikiTreeAnchorId { get; init; }
    public string? Notes { get; init; }
    public string? DateCreated { get; init; }
    public string? DateUpdated { get; init; }

    /// <summary>Match logical key — "manual:{Guid}". Carries the Guid because a VM has no natural (KitSource, KitKey) primary key.</summary>
    public string MatchKey => ManualMatchRepository.KeyPrefix + Guid;

    /// <summary>
    /// Returns only the four constructor values, in constructor order, so deconstructing a row
    /// drops the other eight columns.
    /// </summary>
    public void Deconstruct(out string Guid, out int KitSource, out string KitKey, out string DisplayName)
    {
        Guid = this.Guid;
        KitSource = this.KitSource;
        KitKey = this.KitKey;
        DisplayName = this.DisplayName;
    }
}
