/*
 * Keeps one sync-state row for each pair of local path and provider Id, recording what was last
 * synced. Lookup, save and delete all match on that pair, and every call uses its own context from
 * the factory.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>Cloud sync state, one row per (local path, provider).</summary>
public class CloudSyncStateRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public CloudSyncStateRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<CloudSyncStateEntity?> GetByLocalPathAsync(string localPath, string providerId)
    {
        await using var db = _factory.CreateDbContext();
        return await db.CloudSyncStates.FirstOrDefaultAsync(s => s.LocalPath == localPath && s.ProviderId == providerId);
    }

    /// <summary>Inserts the state, or updates the row of the same (LocalPath, ProviderId).</summary>
    public async Task SaveAsync(CloudSyncStateEntity state)
    {
        await using var db = _factory.CreateDbContext();
        var existing = await db.CloudSyncStates
            .FirstOrDefaultAsync(s => s.LocalPath == state.LocalPath && s.ProviderId == state.ProviderId);
        // When no row exists for the pair, Id is reset to 0 so the database assigns a new key even
        // if the caller passed a stale one.
        if (existing is null)
        {
            state.Id = 0;
            db.CloudSyncStates.Add(state);
        }
        else
        {
            // Only the sync fields are copied onto the tracked row; LocalPath and ProviderId
            // already match.
            existing.RemotePath = state.RemotePath;
            existing.LastKnownEtag = state.LastKnownEtag;
            existing.LastSyncedAt = state.LastSyncedAt;
            existing.LocalModifiedAtAtSync = state.LocalModifiedAtAtSync;
            existing.LastSyncedSize = state.LastSyncedSize;
            // After either branch, the caller's object carries the Id of the row stored for this
            // pair.
            state.Id = existing.Id;
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteByLocalPathAsync(string localPath, string providerId)
    {
        await using var db = _factory.CreateDbContext();
        var existing = await db.CloudSyncStates
            .FirstOrDefaultAsync(s => s.LocalPath == localPath && s.ProviderId == providerId);
        // Deleting a pair that has no row does nothing.
        if (existing is null) return;
        db.CloudSyncStates.Remove(existing);
        await db.SaveChangesAsync();
    }
}
