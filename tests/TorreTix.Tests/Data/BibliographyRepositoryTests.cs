/*
 * Tests the bibliography repository against the DbTest base, which is handed to the repository as
 * its source of database contexts. BibTeX text is imported into a scope: null means global, and a
 * number means one document. The exported text is parsed again with the core BibTeX parser to
 * check fields, keys and types. Entries can also be saved and deleted directly as entities.
 */
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class BibliographyRepositoryTests : DbTest
{
    /// <summary>
    /// The second entry has an editor but no author, and a bare year.
    /// </summary>
    private const string Bib = """
        @article{Smith2024,
          author = {Smith, Jane},
          title = {On Towers},
          journal = {Stone Review},
          year = {2024},
          pages = {1--10}
        }
        @book{Doe2020, editor = {Doe, John}, title = {Collected}, year = 2020}
        """;

    [Fact]
    public async Task BibTeX_import_and_export_round_trip()
    {
        var repo = new BibliographyRepository(this);

        // The import returns how many entries it stored. A null document id puts them in the
        // global scope.
        Assert.Equal(2, await repo.ImportBibTexAsync(Bib, null));
        var exported = BibTexParser.Parse(await repo.ExportBibTexAsync(null));

        var smith = exported.Single(e => e.Key == "Smith2024");
        Assert.Equal("article", smith.Type);
        // Export writes back exactly the imported fields. The page range "1--10" is kept verbatim.
        Assert.Equal(["author", "journal", "pages", "title", "year"], smith.Fields.Keys.Order());
        Assert.Equal("1--10", smith.Fields["pages"]);
        Assert.Equal(["editor", "title", "year"], exported.Single(e => e.Key == "Doe2020").Fields.Keys.Order());
        var doe = (await repo.GetGlobalAsync()).Single(e => e.CiteKey == "Doe2020");
        // With no author, the editor fills Authors. The year is stored as a number.
        Assert.Equal(("Doe, John", 2020), (doe.Authors, doe.Year));
    }

    [Fact]
    public async Task Import_updates_entries_by_cite_key_within_the_document_scope()
    {
        var repo = new BibliographyRepository(this);
        await repo.ImportBibTexAsync(Bib, null);
        // The key differs from "Smith2024" only in case, yet it updates that entry instead of
        // adding a third: the global count stays 2 and the key now reads "smith2024".
        await repo.ImportBibTexAsync("@article{smith2024, title = {Revised}}", null);
        // The same key under document 7 creates a separate entry and leaves the global one alone.
        await repo.ImportBibTexAsync("@misc{Smith2024, title = {Document copy}}", 7);

        var global = await repo.GetGlobalAsync();
        Assert.Equal(2, global.Count);
        Assert.Equal("Revised", global.Single(e => e.CiteKey == "smith2024").Title);
        Assert.Equal("Document copy", (await repo.GetForDocumentAsync(7)).Single().Title);
        // The combined list is the two global entries plus the one in document 7, which makes 3.
        // Document id 0 gets only the global two.
        Assert.Equal(3, (await repo.GetCombinedForDocumentAsync(7)).Count);
        Assert.Equal(2, (await repo.GetCombinedForDocumentAsync(default)).Count);
    }

    [Fact]
    public async Task A_new_entry_gets_its_id_and_edited_columns_are_exported()
    {
        var repo = new BibliographyRepository(this);
        var entry = new BibliographyEntryEntity { CiteKey = "untitled", Title = "Draft", Authors = "Me", Year = 2025 };

        // The first save inserts and writes the new id back into the entity. The second save
        // updates that same row.
        await repo.SaveAsync(entry);
        Assert.True(entry.Id > 0);
        entry.Title = "Final";
        await repo.SaveAsync(entry);

        // Title, Authors and Year map to the BibTeX fields title, author and year, with the year
        // as text.
        var bib = BibliographyRepository.EntityToBib((await repo.GetGlobalAsync()).Single());
        Assert.Equal(("Final", "Me", "2025"), (bib.Fields["title"], bib.Fields["author"], bib.Fields["year"]));
        await repo.DeleteAsync(entry.Id);
        Assert.Empty(await repo.GetGlobalAsync());
    }
}
