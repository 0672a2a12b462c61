/*
 * Keeps a local file and its copy at a registered cloud storage provider in step, using a saved
 * per-file sync record (etag, sync time, local modified time and size at sync) to decide whether
 * to push, pull, do nothing or report a conflict. SyncFileAsync runs that decision; when it
 * returns a conflict carrying both byte versions, the caller picks a ConflictResolution and passes
 * it to ResolveConflictAsync, which writes the chosen outcome to one or both sides. Each
 * successful push or pull ends by saving a fresh record to the state store, so the next sync
 * compares against it. Caught exceptions and failed steps come back as SyncResult values with a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;

namespace TorreTix.Core.Services;

/// <summary>
/// A conflict result has Success true and carries both byte versions, while a failure has Success
/// false and an Error message, so callers must test Conflict as well as Success.
/// </summary>
public sealed record SyncResult(bool Success, bool Conflict, string? Error,
    byte[]? LocalContent, byte[]? RemoteContent)
{
    public static SyncResult Ok() => new(true, false, null, null, null);
    public static SyncResult Fail(string error) => new(false, false, error, null, null);
    public static SyncResult ConflictWith(byte[] local, byte[] remote) =>
        new(true, true, null, local, remote);
}

/// <summary>
/// Snapshot saved after a sync: LastKnownEtag is later compared with the remote etag to spot remote
/// edits, and LocalModifiedAtAtSync with LastSyncedSize to spot local edits.
/// </summary>
public sealed record CloudSyncStateRecord(
    string LocalPath,
    string ProviderId,
    string RemotePath,
    string LastKnownEtag,
    DateTime LastSyncedAt,
    DateTime LocalModifiedAtAtSync,
    long LastSyncedSize);

public class CloudSyncService
{
    private readonly Dictionary<string, ICloudStorageProvider> _providers;
    private readonly ICloudSyncStateStore _store;

    public CloudSyncService(IEnumerable<ICloudStorageProvider> providers, ICloudSyncStateStore store)
    {
        // Ids are matched ignoring case, so "Drive" and "drive" find the same provider; two
        // providers whose ids differ only in case make ToDictionary throw here.
        _providers = providers.ToDictionary(p => p.ProviderId, p => p, StringComparer.OrdinalIgnoreCase);
        _store = store;
    }

    public IReadOnlyCollection<ICloudStorageProvider> Providers => _providers.Values;

    public ICloudStorageProvider? GetProvider(string providerId)
        => _providers.TryGetValue(providerId, out var p) ? p : null;

    public async Task<SyncResult> SyncFileAsync(string localPath, string providerId, string remotePath, CancellationToken ct)
    {
        var provider = GetProvider(providerId);
        if (provider is null) return SyncResult.Fail($"Provider not registered: {providerId}");
        if (!provider.IsSignedIn) return SyncResult.Fail($"{provider.DisplayName} is not signed in.");
        if (!File.Exists(localPath)) return SyncResult.Fail($"Local file not found: {localPath}");

        try
        {
            // Read before anything is written, so the record keeps the modified time the file had
            // when the sync began.
            var localMtime = File.GetLastWriteTimeUtc(localPath);
            var state = await _store.GetAsync(localPath, providerId);
            var remote = await provider.DownloadAsync(remotePath, ct);

            // No record means this file and provider pair has never synced, so there is no etag or
            // size to compare against.
            if (state is null)
            {
                if (!remote.HasValue)
                {
                    var localBytes = await File.ReadAllBytesAsync(localPath, ct);
                    var info = await provider.UploadAsync(remotePath, localBytes, null, ct);
                    if (info is null) return SyncResult.Fail("Upload failed.");
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        info.Etag, DateTime.UtcNow, localMtime, info.Size));
                    return SyncResult.Ok();
                }
                var localContent = await File.ReadAllBytesAsync(localPath, ct);
                // Equal bytes let the record adopt the remote etag with no transfer; differing
                // bytes with no history give no way to tell which side is newer, so both are
                // handed back as a conflict.
                if (BytesEqual(localContent, remote.Value.Content))
                {
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        remote.Value.Info.Etag, DateTime.UtcNow, localMtime, remote.Value.Info.Size));
                    return SyncResult.Ok();
                }
                return SyncResult.ConflictWith(localContent, remote.Value.Content);
            }

            // Local counts as changed if its modified time is later than the recorded one or its
            // length differs from LastSyncedSize; for example a recorded size of 1024 against a
            // current 1030 bytes means changed even with an equal time.
            var localChanged = localMtime > state.LocalModifiedAtAtSync
                               || !LocalUnchangedSince(localPath, state);
            // Remote counts as changed only when it exists and its etag differs from the saved one
            // by exact ordinal comparison.
            var remoteChanged = remote.HasValue
                                && !string.Equals(remote.Value.Info.Etag, state.LastKnownEtag, StringComparison.Ordinal);

            // With a record but no remote file, the local copy is pushed whether or not it
            // changed.
            if (!remote.HasValue)
            {
                var content = await File.ReadAllBytesAsync(localPath, ct);
                var pushed = await provider.UploadAsync(remotePath, content, null, ct);
                if (pushed is null) return SyncResult.Fail("Upload failed (remote missing).");
                await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                    pushed.Etag, DateTime.UtcNow, localMtime, pushed.Size));
                return SyncResult.Ok();
            }

            if (!localChanged && !remoteChanged)
                return SyncResult.Ok();

            if (localChanged && !remoteChanged)
            {
                var content = await File.ReadAllBytesAsync(localPath, ct);
                // The only upload in this class that passes the last known etag as the third
                // argument instead of null.
                var pushed = await provider.UploadAsync(remotePath, content, state.LastKnownEtag, ct);
                if (pushed is null) return SyncResult.Fail("Upload failed.");
                await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                    pushed.Etag, DateTime.UtcNow, localMtime, pushed.Size));
                return SyncResult.Ok();
            }

            if (!localChanged && remoteChanged)
            {
                await File.WriteAllBytesAsync(localPath, remote.Value.Content, ct);
                // The time is set to now and then read back into the record, so on the next sync
                // the local time is not later than the recorded one and the pulled file is not
                // taken for a local edit.
                File.SetLastWriteTimeUtc(localPath, DateTime.UtcNow);
                await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                    remote.Value.Info.Etag, DateTime.UtcNow, File.GetLastWriteTimeUtc(localPath),
                    remote.Value.Info.Size));
                return SyncResult.Ok();
            }

            // Both sides changed: the local bytes are read fresh so the conflict carries the file
            // as it is now.
            var localBytesNow = await File.ReadAllBytesAsync(localPath, ct);
            return SyncResult.ConflictWith(localBytesNow, remote.Value.Content);
        }
        catch (Exception ex)
        {
            // Cancellation through ct lands here too and is returned as a failure with the
            // exception message.
            FileLogger.LogError(ex, $"CloudSyncService.SyncFileAsync({providerId})");
            return SyncResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Does not check that the local file exists; a missing file makes a read throw, and the catch
    /// turns that into a failure.
    /// </summary>
    public async Task<SyncResult> ResolveConflictAsync(string localPath, string providerId, string remotePath,
        ConflictResolution choice, byte[]? mergedContent, CancellationToken ct)
    {
        var provider = GetProvider(providerId);
        if (provider is null) return SyncResult.Fail($"Provider not registered: {providerId}");
        if (!provider.IsSignedIn) return SyncResult.Fail($"{provider.DisplayName} is not signed in.");

        try
        {
            switch (choice)
            {
                case ConflictResolution.KeepLocal:
                {
                    var local = await File.ReadAllBytesAsync(localPath, ct);
                    var pushed = await provider.UploadAsync(remotePath, local, null, ct);
                    if (pushed is null) return SyncResult.Fail("Upload failed.");
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        pushed.Etag, DateTime.UtcNow, File.GetLastWriteTimeUtc(localPath), pushed.Size));
                    return SyncResult.Ok();
                }
                case ConflictResolution.KeepRemote:
                {
                    var dl = await provider.DownloadAsync(remotePath, ct);
                    if (!dl.HasValue) return SyncResult.Fail("Remote file not found.");
                    await File.WriteAllBytesAsync(localPath, dl.Value.Content, ct);
                    File.SetLastWriteTimeUtc(localPath, DateTime.UtcNow);
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        dl.Value.Info.Etag, DateTime.UtcNow, File.GetLastWriteTimeUtc(localPath),
                        dl.Value.Info.Size));
                    return SyncResult.Ok();
                }
                // The remote version is saved beside the local file under the conflict name,
                // overwriting any earlier one, and the local file is then pushed, so afterwards
                // the remote matches local.
                case ConflictResolution.KeepBoth:
                {
                    var dl = await provider.DownloadAsync(remotePath, ct);
                    if (!dl.HasValue) return SyncResult.Fail("Remote file not found.");
                    var conflictPath = BuildConflictPath(localPath);
                    await File.WriteAllBytesAsync(conflictPath, dl.Value.Content, ct);
                    var pushed = await provider.UploadAsync(remotePath, await File.ReadAllBytesAsync(localPath, ct), null, ct);
                    if (pushed is null) return SyncResult.Fail("Upload failed.");
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        pushed.Etag, DateTime.UtcNow, File.GetLastWriteTimeUtc(localPath),
                        pushed.Size));
                    return SyncResult.Ok();
                }
                case ConflictResolution.Merged:
                {
                    if (mergedContent is null) return SyncResult.Fail("Merged content was not supplied.");
                    // Upload comes first and the local file is written only after it succeeds, so
                    // a failed upload leaves the local file untouched.
                    var pushed = await provider.UploadAsync(remotePath, mergedContent, null, ct);
                    if (pushed is null) return SyncResult.Fail("Upload of merged content failed.");
                    await File.WriteAllBytesAsync(localPath, mergedContent, ct);
                    File.SetLastWriteTimeUtc(localPath, DateTime.UtcNow);
                    await _store.SaveAsync(new CloudSyncStateRecord(localPath, providerId, remotePath,
                        pushed.Etag, DateTime.UtcNow, File.GetLastWriteTimeUtc(localPath), pushed.Size));
                    return SyncResult.Ok();
                }
                default:
                    return SyncResult.Fail($"Unknown resolution: {choice}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"CloudSyncService.ResolveConflictAsync({providerId},{choice})");
            return SyncResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Inserts ".remote-conflict" before the extension: "docs/plan.md" gives
    /// "docs/plan.remote-conflict.md" and "notes" gives "notes.remote-conflict"; a null directory
    /// becomes empty.
    /// </summary>
    public static string BuildConflictPath(string localPath)
    {
        var dir = Path.GetDirectoryName(localPath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(localPath);
        var ext = Path.GetExtension(localPath);
        return Path.Combine(dir, $"{name}.remote-conflict{ext}");
    }

    /// <summary>
    /// Compares only the current length with the recorded size; any error while reading it returns
    /// false, so the file is treated as changed.
    /// </summary>
    private static bool LocalUnchangedSince(string localPath, CloudSyncStateRecord state)
    {
        try
        {
            var fi = new FileInfo(localPath);
            return fi.Length == state.LastSyncedSize;
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks lengths first, then compares byte by byte and stops at the first difference.
    /// </summary>
    private static bool BytesEqual(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
