using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>Page snapshots captured by scraping schedules.</summary>
public class ContentSnapshotRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ContentSnapshotRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>The last <paramref name="take"/> snapshots of a URL, newest first (the viewer diffs each against the next).</summary>
    public async Task<IReadOnlyList<ContentSnapshotEntity>> GetHistoryAsync(int scheduleId, string url, int take)
    {
        await using var db = _factory.CreateDbContext();
        return await db.ContentSnapshots
            .Where(s => s.ScheduleId == scheduleId && s.Url == url)
            .OrderByDescending(s => s.CapturedAt).ThenByDescending(s => s.Id)
            .Take(take)
            .ToListAsync();
    }
}
