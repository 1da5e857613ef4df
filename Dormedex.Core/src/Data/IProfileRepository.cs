using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

/// <summary>
/// Contract for user profiles and the kit keys and import history that belong to each one.
/// </summary>
public interface IProfileRepository
{
    Task<IReadOnlyList<DormedexProfile>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no profile has this id.
    /// </summary>
    Task<DormedexProfile?> GetByIdAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Summary is database-wide; it takes no profile id.
    /// </summary>
    Task<DatabaseSummary> GetSummaryAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the id of the new profile, which later calls pass as profileId.
    /// </summary>
    Task<long> CreateAsync(ProfileEdit edit, CancellationToken ct = default);
    /// <summary>
    /// Applies the same ProfileEdit shape used by CreateAsync to an existing profile.
    /// </summary>
    Task UpdateAsync(long id, ProfileEdit edit, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);

    /// <summary>Persists an explicit on-screen order.</summary>
    Task ReorderAsync(IReadOnlyList<long> orderedIds, CancellationToken ct = default);

    /// <summary>The profile's import-history rows.</summary>
    Task<IReadOnlyList<ImportHistoryRow>> GetImportHistoryAsync(long profileId, CancellationToken ct = default);

    /// <summary>Adds one import-history row to the profile.</summary>
    Task AddImportHistoryAsync(long profileId, string templateName, string importDate, int added, int elapsedMinutes,
        CancellationToken ct = default);

    /// <summary>Deletes one import-history row.</summary>
    Task DeleteImportHistoryAsync(long id, CancellationToken ct = default);

    /// <summary>Lists a profile's kit keys.</summary>
    Task<IReadOnlyList<KitKey>> GetKitKeysAsync(long profileId, CancellationToken ct = default);

    /// <summary>Adds a kit key.</summary>
    Task<bool> AddKitKeyAsync(long profileId, int source, string key, string? matchName, CancellationToken ct = default);

    /// <summary>Updates a kit key's source / key / display name.</summary>
    Task UpdateKitKeyAsync(long id, int source, string key, string? matchName, CancellationToken ct = default);

    /// <summary>Makes this kit key the profile's primary kit key.</summary>
    Task SetPrimaryKitKeyAsync(long profileId, long id, CancellationToken ct = default);

    /// <summary>Deletes a single kit-key row.</summary>
    Task DeleteKitKeyAsync(long id, CancellationToken ct = default);
}
