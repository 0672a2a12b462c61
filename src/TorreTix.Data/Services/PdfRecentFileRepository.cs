/*
 * Keeps a capped, most-recently-opened list of PDF files keyed by file path, and maps between
 * stored entity rows and the PdfRecentFile model. AddOrUpdateAsync upserts by path and then trims
 * the table to MaxRecentFiles by dropping the rows with the oldest OpenedAt. GetRecentAsync
 * returns the newest entries up to a caller-chosen limit. Each call uses its own context from the
 * factory.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class PdfRecentFileRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;
    /// <summary>
    /// This cap on stored rows is applied after each AddOrUpdateAsync and is separate from
    /// GetRecentAsync's default page size of 20.
    /// </summary>
    private const int MaxRecentFiles = 50;

    public PdfRecentFileRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<List<PdfRecentFile>> GetRecentAsync(int limit = 20)
    {
        using var db = _factory.CreateDbContext();
        var files = await db.PdfRecentFiles
            .OrderByDescending(r => r.OpenedAt)
            .Take(limit)
            .ToListAsync();
        // Mapping runs in memory after ToListAsync, so callers receive model objects rather than
        // tracked entities.
        return files.Select(MapToModel).ToList();
    }

    public async Task AddOrUpdateAsync(PdfRecentFile file)
    {
        using var db = _factory.CreateDbContext();
        // Matching is plain FilePath equality as the database compares it, so a path spelled
        // differently becomes a new row.
        var existing = await db.PdfRecentFiles
            .FirstOrDefaultAsync(r => r.FilePath == file.FilePath);

        if (existing != null)
        {
            existing.FileName = file.FileName;
            existing.PageCount = file.PageCount;
            existing.FileSizeBytes = file.FileSizeBytes;
            // OpenedAt is reset to now and file.OpenedAt is ignored, so a reopened file moves to
            // the top of GetRecentAsync.
            existing.OpenedAt = DateTime.UtcNow;
        }
        else
        {
            // New rows take Id and OpenedAt from the caller's model as given.
            db.PdfRecentFiles.Add(MapToEntity(file));
        }

        await db.SaveChangesAsync();

        // The count runs after the first save, so it includes any row just added; for example, 51
        // rows gives Take(1), which removes the single oldest entry.
        var count = await db.PdfRecentFiles.CountAsync();
        if (count > MaxRecentFiles)
        {
            var excess = await db.PdfRecentFiles
                .OrderBy(r => r.OpenedAt)
                .Take(count - MaxRecentFiles)
                .ToListAsync();
            db.PdfRecentFiles.RemoveRange(excess);
            await db.SaveChangesAsync();
        }
    }

    public async Task DeleteAsync(int id)
    {
        using var db = _factory.CreateDbContext();
        var entity = await db.PdfRecentFiles.FindAsync(id);
        if (entity != null)
        {
            db.PdfRecentFiles.Remove(entity);
            await db.SaveChangesAsync();
        }
    }

    public async Task ClearAsync()
    {
        using var db = _factory.CreateDbContext();
        // RemoveRange over the whole DbSet loads every row and marks each one deleted before the
        // single save.
        db.PdfRecentFiles.RemoveRange(db.PdfRecentFiles);
        await db.SaveChangesAsync();
    }

    private static PdfRecentFile MapToModel(PdfRecentFileEntity entity) => new()
    {
        Id = entity.Id,
        FileName = entity.FileName,
        FilePath = entity.FilePath,
        PageCount = entity.PageCount,
        FileSizeBytes = entity.FileSizeBytes,
        OpenedAt = entity.OpenedAt
    };

    private static PdfRecentFileEntity MapToEntity(PdfRecentFile model) => new()
    {
        Id = model.Id,
        FileName = model.FileName,
        FilePath = model.FilePath,
        PageCount = model.PageCount,
        FileSizeBytes = model.FileSizeBytes,
        OpenedAt = model.OpenedAt
    };
}
