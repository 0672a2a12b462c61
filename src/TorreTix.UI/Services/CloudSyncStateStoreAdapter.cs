/*
 * Converts between the Data-layer sync-state entities and the CloudSyncStateRecord values of
 * ICloudSyncStateStore, copying every field one to one in each direction and passing the local
 * path plus provider id straight through as the lookup key.
 */
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.Services;

/// <summary>
/// Adapts CloudSyncStateRepository (a Data-layer type) to the
/// Core.Services.ICloudSyncStateStore interface consumed by CloudSyncService.
/// Keeps the Core library free of any EF Core / Data-layer dependency.
/// </summary>
public class CloudSyncStateStoreAdapter : ICloudSyncStateStore
{
    private readonly CloudSyncStateRepository _repo;

    public CloudSyncStateStoreAdapter(CloudSyncStateRepository repo) => _repo = repo;

    public async Task<CloudSyncStateRecord?> GetAsync(string localPath, string providerId)
    {
        var entity = await _repo.GetByLocalPathAsync(localPath, providerId);
        // A missing row yields null rather than a record; a field added to both types must be
        // mapped here and in SaveAsync.
        return entity == null ? null : new CloudSyncStateRecord(
            entity.LocalPath, entity.ProviderId, entity.RemotePath,
            entity.LastKnownEtag, entity.LastSyncedAt,
            entity.LocalModifiedAtAtSync, entity.LastSyncedSize);
    }

    /// <summary>
    /// Each save builds a fresh entity from the record; whether that inserts or updates a row is
    /// left to the repository.
    /// </summary>
    public Task SaveAsync(CloudSyncStateRecord record) => _repo.SaveAsync(new CloudSyncStateEntity
    {
        LocalPath = record.LocalPath,
        ProviderId = record.ProviderId,
        RemotePath = record.RemotePath,
        LastKnownEtag = record.LastKnownEtag,
        LastSyncedAt = record.LastSyncedAt,
        LocalModifiedAtAtSync = record.LocalModifiedAtAtSync,
        LastSyncedSize = record.LastSyncedSize
    });

    public Task DeleteAsync(string localPath, string providerId)
        => _repo.DeleteByLocalPathAsync(localPath, providerId);
}
