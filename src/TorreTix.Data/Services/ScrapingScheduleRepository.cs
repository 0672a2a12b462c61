using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class ScrapingScheduleRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ScrapingScheduleRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<IReadOnlyList<ScrapingScheduleEntity>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.ScrapingSchedules.OrderBy(s => s.Name).ToListAsync();
    }

    /// <summary>Insert (Id == 0) or update, also of a schedule loaded earlier by <see cref="GetAllAsync"/>.</summary>
    public async Task SaveAsync(ScrapingScheduleEntity schedule)
    {
        await using var db = _factory.CreateDbContext();
        // Update attaches the detached instance and marks every property modified, so a schedule
        // loaded in another context can be saved here. The whole row is written.
        if (schedule.Id == 0)
            db.ScrapingSchedules.Add(schedule);
        else
            db.ScrapingSchedules.Update(schedule);
        await db.SaveChangesAsync();
    }

    /// <summary>Deletes a schedule and the snapshots it captured.</summary>
    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.ScrapingSchedules.FindAsync(id);
        // An unknown id does nothing.
        if (e is null) return;
        db.ScrapingSchedules.Remove(e);
        // Snapshots are removed here and go in the same SaveChanges as the schedule, so they are
        // deleted together or not at all.
        db.ContentSnapshots.RemoveRange(db.ContentSnapshots.Where(s => s.ScheduleId == id));
        await db.SaveChangesAsync();
    }
}
