using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dormedex.Core.Data;

/// <summary>The per-group working documentation (one editable text per group) and the narrative templates.</summary>
public interface IDocumentationRepository
{
    /// <summary>The documentation of the MRCA group an evidence list is built from, for a tester.</summary>
    Task<WorkingDoc?> GetForGroupAsync(long profileId, string groupName, CancellationToken ct = default);

    /// <summary>Saves the documentation (insert or update by its id); returns the id.</summary>
    Task<long> SaveForGroupAsync(long profileId, string groupName, string content,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the documentation id returned by SaveForGroupAsync, not the group name.
    /// </summary>
    Task DeleteAsync(long id, CancellationToken ct = default);

    /// <summary>All narrative templates, by name — the ones referenced from each other are preserved as formatted by the user.</summary>
    Task<IReadOnlyList<NarrativeTemplate>> GetTemplatesAsync(CancellationToken ct = default);

    /// <summary>Upserts a named template.</summary>
    Task SaveTemplateAsync(string name, string content, CancellationToken ct = default);
}
