/*
 * Tests of DocumentationRepository and CsvTemplateRepository on fresh test databases. Group
 * documents are keyed by profile and ancestor name, narrative templates by name, and CSV templates
 * by id, and each test saves twice to show the second save updates the same entry.
 */
using Dapper;
using Dormedex.Core.Data;
using Dormedex.Data.Repositories;
using Xunit;

namespace Dormedex.Tests.Data;

public class DocumentRepositoriesTests
{
    [Fact]
    public async Task Group_document_is_saved_in_place_and_deleted_with_its_pointers()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new DocumentationRepository(t.Db);

        Assert.Null(await repo.GetForGroupAsync(1, "Doe-Roe"));
        var id = await repo.SaveForGroupAsync(1, "Doe-Roe", "draft");
        // A second save for the same profile and ancestor returns the same id.
        Assert.Equal(id, await repo.SaveForGroupAsync(1, "Doe-Roe", "final"));
        // The same ancestor under profile 2 gets its own document.
        await repo.SaveForGroupAsync(2, "Doe-Roe", "other profile");

        var doc = await repo.GetForGroupAsync(1, "Doe-Roe");
        Assert.Equal((id, "final", "Doe-Roe"), (doc!.Id, doc.Content, doc.AncestorName));
        // A raw pointer row to the document is inserted so the delete can be checked against it.
        await t.Db.WriteAsync(c => c.ExecuteAsync("INSERT INTO DocumentPointers (WorkingKey, ProfileId) VALUES (@id, 1)", new { id }));
        await repo.DeleteAsync(id);
        Assert.Null(await repo.GetForGroupAsync(1, "Doe-Roe"));
        // Deleting the document removes its pointers too.
        Assert.Equal(0L, await t.Db.ReadAsync(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM DocumentPointers")));
        Assert.NotNull(await repo.GetForGroupAsync(2, "Doe-Roe"));
    }

    [Fact]
    public async Task Narrative_templates_are_upserted_by_name()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new DocumentationRepository(t.Db);
        await repo.SaveTemplateAsync("Standard", "v1");
        await repo.SaveTemplateAsync("Brief", "b");
        await repo.SaveTemplateAsync("Standard", "v2");

        // Templates are listed in name order, and "Standard" holds only its latest content.
        Assert.Equal([("Brief", "b"), ("Standard", "v2")], (await repo.GetTemplatesAsync()).Select(n => (n.Name, n.Content)));
    }

    [Fact]
    public async Task Csv_templates_save_update_list_and_delete()
    {
        await using var t = await TestDb.CreateAsync();
        var repo = new CsvTemplateRepository(t.Db);
        // A row with empty InputColumns is inserted directly; GetAllAsync does not return it.
        await t.Db.WriteAsync(c => c.ExecuteAsync("INSERT INTO Templates (Description, InputColumns) VALUES ('Built-in without columns', '')"));

        var id = await repo.SaveAsync(new CsvTemplateDto(0, "FT export", "Relatives", true, "Name,Email", "FTDNA"));
        // Saving with an existing id updates that row and returns the same id.
        Assert.Equal(id, await repo.SaveAsync(new CsvTemplateDto(id, "FT matches", "Relatives", false, "Name,Email,cM", "FTDNA")));

        var all = await repo.GetAllAsync();
        Assert.Equal([new CsvTemplateDto(id, "FT matches", "Relatives", false, "Name,Email,cM", "FTDNA")], all);
        await repo.DeleteAsync(id);
        Assert.Empty(await repo.GetAllAsync());
    }
}
