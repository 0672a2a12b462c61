/*
 * Tests the editor-side repositories on the DbTest database: recent PDFs, recent files,
 * annotations and writing statistics. Recent lists are upserted by path and ordered newest first.
 * Annotations belong to a document path or to a tab id. Writing day stats hold one row per day,
 * and streaks are derived from those rows.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class EditorRepositoryTests : DbTest
{
    [Fact]
    public async Task Recent_pdf_files_are_upserted_by_path_newest_first()
    {
        var repo = new PdfRecentFileRepository(this);
        await repo.AddOrUpdateAsync(new PdfRecentFile { FilePath = "/a.pdf", FileName = "a.pdf", PageCount = 1, OpenedAt = DateTime.UtcNow.AddMinutes(-5) });
        await repo.AddOrUpdateAsync(new PdfRecentFile { FilePath = "/b.pdf", FileName = "b.pdf", OpenedAt = DateTime.UtcNow.AddMinutes(-1) });
        // The third call updates the existing /a.pdf row with the new page count. Although it
        // passes no OpenedAt, it ends up ahead of /b.pdf, so the update makes it the newest entry.
        await repo.AddOrUpdateAsync(new PdfRecentFile { FilePath = "/a.pdf", FileName = "a.pdf", PageCount = 3 });

        var recent = await repo.GetRecentAsync();
        Assert.Equal([("/a.pdf", 3), ("/b.pdf", 0)], recent.Select(r => (r.FilePath, r.PageCount)));
        await repo.DeleteAsync(recent[0].Id);
        // Deleting one entry and then clearing leaves nothing.
        await repo.ClearAsync();
        Assert.Empty(await repo.GetRecentAsync());
    }

    [Fact]
    public async Task Recent_files_are_upserted_by_path_and_capped_at_twenty()
    {
        var repo = new RecentFilesRepository(this);
        // Adding 21 files to a list capped at 20 drops the oldest, /f0.md.
        for (int i = 0; i < 21; i++) await repo.AddOrUpdateAsync($"/f{i}.md", $"f{i}.md");
        // Adding a path that is already listed renames its entry and moves it to the front instead
        // of adding a second row.
        await repo.AddOrUpdateAsync("/f1.md", "renamed.md");

        var recent = await repo.GetRecentFilesAsync();
        Assert.Equal(20, recent.Count);
        Assert.Equal("renamed.md", recent[0].FileName);
        Assert.DoesNotContain(recent, r => r.FilePath == "/f0.md");
    }

    [Fact]
    public async Task Annotations_are_saved_resolved_moved_and_deleted()
    {
        var repo = new EditorAnnotationRepository(this);
        var id = await repo.SaveAsync(new EditorAnnotationEntity { DocumentPath = "/d.md", Type = "comment", CommentText = "why?", RangeStart = 10, RangeLength = 3 });
        // This annotation is attached to a tab id rather than a document path.
        await repo.SaveAsync(new EditorAnnotationEntity { DocumentTabId = "tab-1", Type = "insert", RangeStart = 0 });

        await repo.ResolveAsync(id, true);
        await repo.UpdateRangeAsync(id, 12, 4);
        var a = (await repo.GetForDocumentAsync("/d.md", null)).Single();
        // Resolving and moving the range changed the same stored annotation.
        Assert.Equal((true, 12, 4), (a.IsResolved, a.RangeStart, a.RangeLength));
        // A lookup by tab id finds only the annotation attached to that tab.
        Assert.Equal("insert", (await repo.GetForDocumentAsync(null, "tab-1")).Single().Type);

        await repo.DeleteAsync(id);
        Assert.Empty(await repo.GetForDocumentAsync("/d.md", null));
    }

    [Fact]
    public async Task Writing_sessions_and_day_stats_give_streaks()
    {
        var repo = new WritingSessionRepository(this);
        var id = await repo.StartSessionAsync(null!);
        await repo.EndSessionAsync(id, 300, 1500, wasCompleted: true);
        var today = DateTime.UtcNow.Date;
        // Days -4, -2, -1 and today, each against a goal of 500 words.
        await repo.RecordWordsAsync(today.AddDays(-4), 600, 30, 500);
        await repo.RecordWordsAsync(today.AddDays(-2), 500, 20, 500);
        await repo.RecordWordsAsync(today.AddDays(-1), 500, 20, 500);
        await repo.RecordWordsAsync(today, 200, 10, 500);
        // A second record for today is added to the first: 200 + 350 = 550 words and 10 + 10 = 20
        // minutes, which meets the goal.
        await repo.RecordWordsAsync(today, 350, 10, 500);

        var todayStats = (await repo.GetStatsForRangeAsync(today, today)).Single();
        Assert.Equal((550, 20, true), (todayStats.WordsWritten, todayStats.MinutesActive, todayStats.MetGoal));
        // The missing day -3 breaks the run, so the current streak is -2, -1 and today: 3. Day -4
        // alone is a run of 1, so the longest streak is also 3.
        Assert.Equal(3, await repo.GetCurrentStreakAsync());
        Assert.Equal(3, await repo.GetLongestStreakAsync());
        // Two records on one day still give one row, so there are 4 rows.
        Assert.Equal(4, (await repo.GetStatsForRangeAsync(today.AddDays(-30), today)).Count);
        using var db = CreateDbContext();
        Assert.True(db.WritingSessions.Single().WasCompleted);
    }

    [Fact]
    public async Task A_second_row_for_a_day_is_refused_so_streaks_keep_working()
    {
        var repo = new WritingSessionRepository(this);
        await repo.RecordWordsAsync(DateTime.UtcNow, 600, 5, 500);

        // What a second, concurrent first write of the day would insert.
        using (var db = CreateDbContext())
        {
            db.WritingDayStats.Add(new WritingDayStatsEntity { Date = DateTime.UtcNow.Date, WordsWritten = 1, GoalWordCount = 500 });
            // The database refuses a second row with the same date.
            await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        }
        // The refused insert leaves the day's single row, so the streak is still 1.
        Assert.Equal(1, await repo.GetCurrentStreakAsync());
    }
}
