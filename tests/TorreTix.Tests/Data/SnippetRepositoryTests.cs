using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class SnippetRepositoryTests : DbTest
{
    [Fact]
    public async Task Snippets_are_saved_found_by_trigger_counted_and_deleted()
    {
        var repo = new SnippetRepository(this);
        await repo.SaveAsync(new SnippetEntity { Trigger = "@@sig", Body = "Regards", Category = "Email" });

        // The lookup ignores case: "@@SIG" finds "@@sig".
        var found = await repo.GetByTriggerAsync("@@SIG");
        Assert.Equal("Regards", found!.Body);
        await repo.IncrementUseAsync(found.Id);
        Assert.Equal(1, (await repo.GetAllAsync()).Single().UseCount);

        await repo.DeleteAsync(found.Id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task A_trigger_used_by_another_snippet_is_refused_ignoring_case_but_its_own_update_is_not()
    {
        var repo = new SnippetRepository(this);
        var first = new SnippetEntity { Trigger = "@@date", Body = "{{date}}" };
        await repo.SaveAsync(first);

        // A different snippet with the same trigger in another case is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.SaveAsync(new SnippetEntity { Trigger = "@@DATE", Body = "x" }));

        // Same id and same trigger is the snippet's own update, so it is allowed.
        await repo.SaveAsync(new SnippetEntity { Id = first.Id, Trigger = "@@date", Body = "{{today}}" });
        Assert.Equal("{{today}}", (await repo.GetAllAsync()).Single().Body);
    }

    [Fact]
    public async Task Built_in_snippets_are_not_deleted()
    {
        using (var db = CreateDbContext())
        {
            // Added through the context so that IsBuiltIn can be set.
            db.Snippets.Add(new SnippetEntity { Trigger = "@@now", Body = "{{now}}", IsBuiltIn = true });
            db.SaveChanges();
        }
        var repo = new SnippetRepository(this);
        // Deleting a built-in is ignored.
        await repo.DeleteAsync((await repo.GetAllAsync()).Single().Id);
        Assert.Single(await repo.GetAllAsync());
    }
}
