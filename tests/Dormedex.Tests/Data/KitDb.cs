using Dapper;
using Dormedex.Core;
using Dormedex.Core.Data;
using Dormedex.Data.Import;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

/// <summary>
/// A small database built through the program's writers: one FTDNA kit owner (Olive) with three
/// matches (Ann 120 cM and Bob 80 cM, paternal, in common with each other; Cy 20 cM, maternal),
/// four segments (positions in megabases), the matches' trees (Ann and Bob descend from John Smith
/// and Mary Jones), the owner's own tree, family groups recomputed, Ann's family group
/// SMITH-JONES coloured #112233 and one event summary. Rows no writer makes are plain SQL.
/// </summary>
public sealed class KitDb : IAsyncDisposable
{
    public const int Source = 2;
    public const string Group = "SMITH-JONES";

    private KitDb(TestDb t) => T = t;

    public TestDb T { get; }
    public Dormedex.Data.DormedexDatabase Db => T.Db;
    public long ProfileId { get; private set; }
    public long OwnerId { get; private set; }
    public long Ann { get; private set; }
    public long Bob { get; private set; }
    public long Cy { get; private set; }

    public static KitImport Kit(long ownerId, long profileId) => new(Source, ownerId, profileId)
    {
        Matches =
        [
            new KitMatch("A1", "Ann Smith") { SharedCm = 120, Segments = 2, LongestSegment = 40, Side = "Paternal" },
            new KitMatch("B2", "Bob Smith") { SharedCm = 80, Segments = 1, LongestSegment = 30, Side = "Paternal" },
            new KitMatch("C3", "Cy Other") { SharedCm = 20, Segments = 1, LongestSegment = 10, Side = "Maternal" },
        ],
        Icws = [new KitIcw("A1", "B2", 50, 2)],
        Segments =
        [
            new KitSegment("A1", 1, 10, 30, 40, 5000),
            new KitSegment("A1", 2, 50, 60, 20, 1500),
            new KitSegment("B2", 1, 15, 35, 30, 4000),
            new KitSegment("C3", 3, 5, 8, 10, 300),
        ],
        Trees =
        [
            new KitTreeRow("A1", 1) { Name = "Ann Smith", Surname = "Smith", BirthYear = 1880 },
            new KitTreeRow("A1", 2) { Name = "John Smith", Surname = "Smith", BirthYear = 1850, BirthPlace = "Leeds" },
            new KitTreeRow("A1", 3) { Name = "Mary Jones", Surname = "Jones", BirthYear = 1855, BirthPlace = "Leeds" },
            new KitTreeRow("B2", 1) { Name = "Bob Smith", Surname = "Smith" },
            new KitTreeRow("B2", 2) { Name = "John Smith", Surname = "Smith", BirthYear = 1850, BirthPlace = "Leeds" },
            new KitTreeRow("B2", 3) { Name = "Mary Jones", Surname = "Jones", BirthYear = 1855, BirthPlace = "Leeds" },
            new KitTreeRow("C3", 1) { Name = "Cy Other", Surname = "Other" },
            new KitTreeRow("C3", 2) { Name = "Carl Other", Surname = "Other" },
            new KitTreeRow("C3", 3) { Name = "Dora Brown", Surname = "Brown" },
        ],
    };

    public static async Task<KitDb> CreateAsync()
    {
        var k = new KitDb(await TestDb.CreateAsync());
        var writer = new KitImportWriter(k.Db, new SystemClock());
        var owner = await writer.ResolveOwnerAsync(Source, "OWNER1", "Olive Owner");
        (k.OwnerId, k.ProfileId) = (owner.OwnerId, owner.ProfileId);
        await writer.ImportAsync(Kit(k.OwnerId, k.ProfileId));
        k.Ann = (await writer.FindOwnerOfKitAsync(Source, "A1"))!.Value;
        k.Bob = (await writer.FindOwnerOfKitAsync(Source, "B2"))!.Value;
        k.Cy = (await writer.FindOwnerOfKitAsync(Source, "C3"))!.Value;

        // The owner's tree (no writer takes it) and an event summary (nothing writes one).
        await k.Db.WriteAsync(conn => conn.ExecuteAsync("""
            INSERT INTO Ahnentafels (RelativeId, Seq, Surname, StdSurname, Name, BirthYear, BirthPlace)
            VALUES (@o, 1, 'Owner', 'OWNER', 'Olive Owner', NULL, NULL), (@o, 2, 'Smith', 'SMITH', 'Paul Smith', NULL, NULL),
                   (@o, 3, 'Brown', 'BROWN', 'Mia Brown', NULL, NULL), (@o, 4, 'Smith', 'SMITH', 'John Smith', 1850, 'Leeds'),
                   (@o, 5, 'Jones', 'JONES', 'Mary Jones', 1855, 'Leeds');
            UPDATE Ahnentafels SET EventSummary = 'b. 1880 Leeds' WHERE RelativeId = @a AND Seq = 1;
            """, new { o = k.OwnerId, a = k.Ann }));

        await new MaintenanceRepository(k.Db).RecomputeFamilyGroupsAsync(k.ProfileId);
        await new PersonWriteRepository(k.Db, new SystemClock())
            .UpdateMatchInfoAsync(k.ProfileId, k.Ann, new MatchInfoEdit(FamilyGroup: Group));
        await new ReferenceRepository(k.Db).SetGroupColorAsync(Group, "#112233");
        return k;
    }

    public ValueTask DisposeAsync() => T.DisposeAsync();
}
