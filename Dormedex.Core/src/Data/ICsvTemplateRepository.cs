using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dormedex.Core.Data;

/// <summary>The user-defined CSV-export column layouts, saved in the <c>DormedexCsvTemplate</c> table.</summary>
public interface ICsvTemplateRepository
{
    Task<IReadOnlyList<CsvTemplateDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a long id, which is the row key used by DeleteAsync.
    /// </summary>
    Task<long> SaveAsync(CsvTemplateDto template, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
}
