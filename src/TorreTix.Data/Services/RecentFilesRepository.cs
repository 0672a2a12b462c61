/*
 * Tracks recently opened files by path with a LastOpened timestamp, capped at MaxRecentFiles rows.
 * AddOrUpdateAsync upserts by path and trims the oldest rows. GetRecentFilesAsync reads newest
 * first up to the same cap, and ClearAsync empties the table. Each method uses its own context
 * from the factory.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class RecentFilesRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;
    /// <summary>
    /// The same value caps both the stored rows and the read, so GetRecentFilesAsync can return
    /// every stored row.
    /// </summary>
    private const int MaxRecentFiles = 20;

    public RecentFilesRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<List<RecentFileEntity>> GetRecentFilesAsync()
    {
        using var db = _factory.CreateDbContext();
        return await db.RecentFiles
            .OrderByDescending(r => r.LastOpened)
            .Take(MaxRecentFiles)
            .ToListAsync();
    }

    public async Task AddOrUpdateAsync(string filePath, string fileName)
    {
        using var db = _factory.CreateDbContext();
        var existing = await db.RecentFiles
            .FirstOrDefaultAsync(r => r.FilePath == filePath);

        if (existing != null)
        {
            // Reopening a path bumps LastOpened and refreshes the display name, while the path
            // itself stays the lookup key.
            existing.LastOpened = DateTime.UtcNow;
            existing.FileName = fileName;
        }
        else
        {
            db.RecentFiles.Add(new RecentFileEntity
            {
                FilePath = filePath,
                FileName = fileName,
                LastOpened = DateTime.UtcNow
            });
        }

        await db.SaveChangesAsync();

        // The count runs after the save, so the new row is included; with 21 rows, Take(1) removes
        // the row with the earliest LastOpened.
        var count = await db.RecentFiles.CountAsync();
        if (count > MaxRecentFiles)
        {
            var excess = await db.RecentFiles
                .OrderBy(r => r.LastOpened)
                .Take(count - MaxRecentFiles)
                .ToListAsync();
            db.RecentFiles.RemoveRange(excess);
            await db.SaveChangesAsync();
        }
    }

    public async Task ClearAsync()
    {
        using var db = _factory.CreateDbContext();
        // Loads every row and marks each one deleted, then removes them all in one save.
        db.RecentFiles.RemoveRange(db.RecentFiles);
        await db.SaveChangesAsync();
    }
}
