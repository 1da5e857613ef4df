using System.Threading;
using System.Threading.Tasks;

namespace Dormedex.Core.Data;

/// <summary>
/// Writes the canonical <b>DMA</b> <c>DormedexNote</c> / <c>DormedexLink</c> tables (one note / one link per row) — the
/// counterpart to <see cref="IPersonDetailRepository"/> for add / update / delete. Always operates on the DMA
/// database (DMAv2's <c>AddEditNotes</c> / <c>AddEditLinks</c> / <c>KillThemLinks</c> equivalents).
/// </summary>
public interface INoteLinkWriteRepository
{
    /// <summary>Adds a note and returns its id.</summary>
    Task<long> AddNoteAsync(long relativeId, string text, CancellationToken ct = default);

    /// <summary>Replaces a note's text.</summary>
    Task UpdateNoteAsync(long noteId, string text, CancellationToken ct = default);

    /// <summary>
    /// Notes are deleted by note id alone, with no tester id.
    /// </summary>
    Task DeleteNoteAsync(long noteId, CancellationToken ct = default);

    /// <summary>Adds a hyperlink under the given owner tester and returns its id.</summary>
    Task<long> AddLinkAsync(long profileId, long relativeId, string url, string kind,
        CancellationToken ct = default);

    /// <summary>
    /// Links are deleted by link id alone, though AddLinkAsync files each link under a tester.
    /// </summary>
    Task DeleteLinkAsync(long linkId, CancellationToken ct = default);
}
