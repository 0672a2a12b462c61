/*
 * Tests the scraping repositories on the DbTest database. Templates and schedules are saved,
 * listed and deleted, and deleting a schedule also drops its content snapshots. Snapshots are
 * written by a helper straight through a context, then read back as per-URL history.
 */
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class ScraperRepositoryTests : DbTest
{
    [Fact]
    public async Task Scraping_templates_are_saved_listed_and_deleted()
    {
        var repo = new ScrapingTemplateRepository(this);
        // The CSS selectors are stored as JSON text and come back unchanged.
        await repo.SaveAsync(new ScrapingTemplateEntity { Name = "Prices", Url = "http://127.0.0.1/p", CssSelectors = "[\".price\"]" });

        var t = (await repo.GetAllAsync()).Single();
        Assert.Equal(("Prices", "[\".price\"]"), (t.Name, t.CssSelectors));
        await repo.DeleteAsync(t.Id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task A_schedule_loaded_earlier_is_updated_and_its_deletion_drops_its_snapshots()
    {
        var repo = new ScrapingScheduleRepository(this);
        await repo.SaveAsync(new ScrapingScheduleEntity { Name = "News", Urls = "[\"http://127.0.0.1/a\"]", AlertsEnabled = true });
        var schedule = (await repo.GetAllAsync()).Single();

        schedule.IsEnabled = false;
        // A schedule that was loaded by an earlier call and then edited is saved as an update, not
        // as a second row.
        await repo.SaveAsync(schedule);
        Assert.False((await repo.GetAllAsync()).Single().IsEnabled);

        AddSnapshot(schedule.Id, "http://127.0.0.1/a", DateTime.UtcNow, "x");
        // Deleting the schedule also removes the snapshot taken for it.
        await repo.DeleteAsync(schedule.Id);
        Assert.Empty(await repo.GetAllAsync());
        using var db = CreateDbContext();
        Assert.Empty(db.ContentSnapshots);
    }

    [Fact]
    public async Task Snapshot_history_is_newest_first_for_one_url()
    {
        var now = DateTime.UtcNow;
        AddSnapshot(1, "http://127.0.0.1/a", now.AddHours(-2), "old");
        AddSnapshot(1, "http://127.0.0.1/a", now, "new");
        AddSnapshot(1, "http://127.0.0.1/a", now.AddHours(-1), "mid");
        AddSnapshot(1, "http://127.0.0.1/b", now, "other url");
        AddSnapshot(2, "http://127.0.0.1/a", now, "other schedule");

        // Only schedule 1 and URL /a count, newest first, limited to 2. That gives "new" and
        // "mid", and "old" is cut by the limit.
        var history = await new ContentSnapshotRepository(this).GetHistoryAsync(1, "http://127.0.0.1/a", 2);

        Assert.Equal(["new", "mid"], history.Select(s => s.ContentText));
    }

    /// <summary>
    /// Each snapshot is written through its own short-lived context, outside the repositories under
    /// test.
    /// </summary>
    private void AddSnapshot(int scheduleId, string url, DateTime at, string text)
    {
        using var db = CreateDbContext();
        db.ContentSnapshots.Add(new ContentSnapshotEntity { ScheduleId = scheduleId, Url = url, CapturedAt = at, ContentText = text });
        db.SaveChanges();
    }
}
