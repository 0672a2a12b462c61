/*
 * Gets and deletes sync state records keyed by local path plus provider id; saving takes the whole
 * record.
 */
namespace TorreTix.Core.Services;

public interface ICloudSyncStateStore
{
    Task<CloudSyncStateRecord?> GetAsync(string localPath, string providerId);

    Task SaveAsync(CloudSyncStateRecord record);

    Task DeleteAsync(string localPath, string providerId);
}
