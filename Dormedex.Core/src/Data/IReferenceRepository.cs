/*
 * Loads reference data in one call and maintains source and status rows plus group colours, with
 * rows addressed by int codes and colours by group-name strings.
 */
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

public interface IReferenceRepository
{
    Task<ReferenceData> LoadAsync(CancellationToken ct = default);

    // Create / edit / delete reference-table rows + set group colours.
    Task<int> AddSourceAsync(string name, string? shortName, string? colorMe, bool hasSegmentData, CancellationToken ct = default);
    /// <summary>
    /// Unlike AddSourceAsync, this has no colorMe parameter.
    /// </summary>
    Task UpdateSourceAsync(int sourceCode, string name, string? shortName, bool hasSegmentData, CancellationToken ct = default);
    Task UpdateStatusAsync(int statusCode, string name, bool isHidden, CancellationToken ct = default);

    /// <summary>Deletes a source row.</summary>
    Task<bool> DeleteSourceAsync(int sourceCode, CancellationToken ct = default);

    /// <summary>
    /// Returns an int, the same type that UpdateStatusAsync and DeleteStatusAsync take as
    /// statusCode.
    /// </summary>
    Task<int> AddStatusAsync(string name, bool isHidden, CancellationToken ct = default);

    /// <summary>Deletes a status row.</summary>
    Task<bool> DeleteStatusAsync(int statusCode, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, string>> GetGroupColorsAsync(CancellationToken ct = default);
    /// <summary>
    /// The hex parameter is nullable, so a group may be passed null.
    /// </summary>
    Task SetGroupColorAsync(string groupName, string? hex, CancellationToken ct = default);
}
