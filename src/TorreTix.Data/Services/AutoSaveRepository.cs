/*
 * Tracks the autosave copies of unsaved tabs so a later run can offer them for restore. Every
 * method opens its own short-lived context from the factory, so no tracked state is shared between
 * calls. An entry is created when an autosave file is written, touched on later saves, then marked
 * recovered or removed, and entries not saved within a given span are purged together with their
 * files.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Logging;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>Session-restore bookkeeping for the autosave files of unsaved tabs.</summary>
public class AutoSaveRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public AutoSaveRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>
    /// The entry is returned after SaveChangesAsync, so its database-generated Id is already set
    /// for later Touch, Remove and MarkRecovered calls.
    /// </summary>
    public async Task<AutoSaveEntry> CreateEntryAsync(string originalFilePath, string autoSaveFilePath, string fileName)
    {
        await using var db = _factory.CreateDbContext();
        var entry = new AutoSaveEntry
        {
            OriginalFilePath = originalFilePath,
            AutoSaveFilePath = autoSaveFilePath,
            FileName = fileName,
            SavedAt = DateTime.UtcNow
        };
        db.AutoSaveEntries.Add(entry);
        await db.SaveChangesAsync();
        return entry;
    }

    public async Task TouchEntryAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.AutoSaveEntries.FindAsync(id);
        // An unknown Id is ignored silently, as in RemoveEntryAsync and MarkRecoveredAsync.
        if (e is null) return;
        e.SavedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task RemoveEntryAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.AutoSaveEntries.FindAsync(id);
        if (e is null) return;
        db.AutoSaveEntries.Remove(e);
        await db.SaveChangesAsync();
    }

    /// <summary>Entries left by a previous run that were not restored yet, oldest first.</summary>
    public async Task<List<AutoSaveEntry>> GetUnrecoveredEntriesAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.AutoSaveEntries.Where(e => !e.WasRecovered).OrderBy(e => e.SavedAt).ToListAsync();
    }

    public async Task MarkRecoveredAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.AutoSaveEntries.FindAsync(id);
        if (e is null) return;
        e.WasRecovered = true;
        await db.SaveChangesAsync();
    }

    /// <summary>Removes entries last saved longer ago than <paramref name="olderThan"/>, with their autosave files.</summary>
    public async Task CleanupOldEntriesAsync(TimeSpan olderThan)
    {
        await using var db = _factory.CreateDbContext();
        var cutoff = DateTime.UtcNow - olderThan;
        // Age is measured from SavedAt, so a recently touched entry survives; with olderThan of 7
        // days, only entries last saved more than 7 days before now are selected.
        var old = await db.AutoSaveEntries.Where(e => e.SavedAt < cutoff).ToListAsync();
        foreach (var e in old)
        {
            // A file that cannot be deleted is logged and skipped; its row is still removed below,
            // so that file is no longer tracked.
            try
            {
                if (File.Exists(e.AutoSaveFilePath)) File.Delete(e.AutoSaveFilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                FileLogger.LogError(ex, "AutoSaveRepository.CleanupOldEntriesAsync");
            }
        }
        // All selected rows are removed in one SaveChanges, whether or not their file deletion
        // succeeded.
        db.AutoSaveEntries.RemoveRange(old);
        await db.SaveChangesAsync();
    }
}
