using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Core.Model;
using Dormedex.Data;
using Dormedex.Data.Painter;
using Dormedex.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.Services;

/// <summary>
/// The open database and the repositories over it. Opening or creating another file disposes
/// the previous one.
/// </summary>
public sealed class DatabaseSession
{
    private readonly IDormedexClock _clock;
    private readonly ILogger<DatabaseSession> _log;

    public DatabaseSession(IDormedexClock clock, ILogger<DatabaseSession> log)
    {
        _clock = clock;
        _log = log;
    }

    public DormedexDatabase? Database { get; private set; }
    public bool IsOpen => Database != null;

    /// <summary>The profile all analyses scope to.</summary>
    public DormedexProfile? ActiveProfile { get; set; }

    public IProfileRepository Profiles { get; private set; } = null!;
    public IAnalysisRepository Analysis { get; private set; } = null!;
    public IDocumentationRepository Documentation { get; private set; } = null!;
    public IPersonWriteRepository PersonWrite { get; private set; } = null!;
    public IPersonSearchRepository Search { get; private set; } = null!;
    public ICsvTemplateRepository CsvTemplates { get; private set; } = null!;
    public IMaintenanceRepository Maintenance { get; private set; } = null!;
    public IMatchListRepository MatchList { get; private set; } = null!;
    public IPersonDetailRepository PersonDetail { get; private set; } = null!;
    public IPersonRepository Person { get; private set; } = null!;
    public INoteLinkWriteRepository NoteLinkWrite { get; private set; } = null!;
    public IPersonAdminRepository PersonAdmin { get; private set; } = null!;
    public IReferenceRepository Reference { get; private set; } = null!;
    public IFalsePositiveRepository FalsePositive { get; private set; } = null!;
    public ISegmentRepository Segment { get; private set; } = null!;
    public IAhnentafelRepository Ahnentafel { get; private set; } = null!;
    public SegmentPainterRepository Painter { get; private set; } = null!;

    public Task OpenAsync(string path) => SwapAsync(DormedexDatabase.OpenAsync(path, _log));

    public Task CreateNewAsync(string path) => SwapAsync(DormedexDatabase.CreateNewAsync(path, _log));

    private async Task SwapAsync(Task<DormedexDatabase> opening)
    {
        var db = await opening;
        if (Database != null)
        {
            await Database.DisposeAsync();
        }
        Database = db;
        ActiveProfile = null;
        Profiles = new ProfileRepository(db);
        Analysis = new AnalysisRepository(db);
        Documentation = new DocumentationRepository(db);
        PersonWrite = new PersonWriteRepository(db, _clock);
        Search = new PersonSearchRepository(db);
        CsvTemplates = new CsvTemplateRepository(db);
        Maintenance = new MaintenanceRepository(db);
        MatchList = new MatchListRepository(db);
        PersonDetail = new PersonDetailRepository(db);
        Person = new PersonRepository(db);
        NoteLinkWrite = new NoteLinkWriteRepository(db, _clock);
        PersonAdmin = new PersonAdminRepository(db, _clock);
        Reference = new ReferenceRepository(db);
        FalsePositive = new FalsePositiveRepository(db);
        Segment = new SegmentRepository(db);
        Ahnentafel = new AhnentafelRepository(db);
        Painter = new SegmentPainterRepository(db);
    }
}
