/*
 * Saves edits to a relative, and to its match data within one profile.
 */
using Dormedex.Core.Model;

namespace Dormedex.Core.Data;

public interface IPersonWriteRepository
{
    Task UpdatePersonAsync(long relativeId, PersonEdit edit, CancellationToken ct = default);
    Task UpdateMatchInfoAsync(long profileId, long relativeId, MatchInfoEdit edit, CancellationToken ct = default);
}
