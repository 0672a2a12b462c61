/*
 * Abstracts one cloud storage account: its sign-in state, then listing, uploading, downloading and
 * deleting files by remote path.
 */
namespace TorreTix.Core.Interfaces;

public interface ICloudStorageProvider
{
    string ProviderId { get; }

    string DisplayName { get; }

    bool IsSignedIn { get; }

    string? AccountEmail { get; }

    Task<bool> SignInAsync(CancellationToken ct);

    Task SignOutAsync();

    Task<IReadOnlyList<CloudFileInfo>> ListAsync(string remoteFolder, CancellationToken ct);

    /// <summary>
    /// Takes an optional etag alongside the bytes; the result is nullable, so a caller may get no
    /// file info back.
    /// </summary>
    Task<CloudFileInfo?> UploadAsync(string remotePath, byte[] content, string? etag, CancellationToken ct);

    /// <summary>
    /// The result is a nullable tuple: either both content and info, or null.
    /// </summary>
    Task<(byte[] Content, CloudFileInfo Info)?> DownloadAsync(string remotePath, CancellationToken ct);

    Task<bool> DeleteAsync(string remotePath, CancellationToken ct);
}
