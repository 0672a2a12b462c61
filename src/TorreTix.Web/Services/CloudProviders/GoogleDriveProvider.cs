/*
 * Connects the app's cloud sync to Google Drive: it authorizes a user through Google's OAuth
 * broker, holds one DriveService for that session, and maps slash-separated paths onto Drive's
 * id-based folder tree. Sign-in, or the background restore started by the constructor, must
 * succeed before any file call does work, because each CRUD method returns an empty, null or false
 * result while the service is null. Each file operation first turns the path into an id by
 * querying one name per level from the root, then issues its own list, create, update, get or
 * delete request. File-operation exceptions, cancellation included, are logged and turned into
 * those same empty results rather than thrown.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;

namespace TorreTix.Web.Services.CloudProviders;

/// <summary>
/// Google Drive <see cref="ICloudStorageProvider"/>.
/// The provider is configured with a single client id + secret for the whole
/// app. Each user signs in with their own Google account; the credentials are
/// cached under the <c>gdrive</c> folder of the cloud-sync directory.
///
/// Drive does not have explicit remote paths like Dropbox, so a path such as
/// <c>/foo/bar.json</c> is resolved by walking the names from the Drive root.
/// ETags map to Google Drive's head revision id, falling back to md5Checksum.
/// </summary>
public class GoogleDriveProvider : ICloudStorageProvider
{
    /// <summary>
    /// Passed as ApplicationName to every DriveService the class builds.
    /// </summary>
    private const string AppName = "TorreTix";

    private readonly string _clientId;
    private readonly string _clientSecret;
    /// <summary>
    /// Folder used as the FileDataStore for OAuth tokens; TryRestoreSessionAsync treats any file in
    /// it as a sign of an earlier sign-in, and SignOutAsync empties it.
    /// </summary>
    private readonly string _dataStorePath;

    /// <summary>
    /// Null until a sign-in or restore succeeds and again after sign-out; every remote call checks
    /// it first.
    /// </summary>
    private DriveService? _service;
    private string? _accountEmail;
    /// <summary>
    /// Set only after _service is built, so true implies a usable service, though AccountEmail can
    /// still be null if the About lookup failed.
    /// </summary>
    private bool _isSignedIn;

    public string ProviderId => "gdrive";
    public string DisplayName => "Google Drive";
    public bool IsSignedIn => _isSignedIn;
    public string? AccountEmail => _accountEmail;

    public GoogleDriveProvider(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        // The FileDataStore lives in the cloud-sync directory.
        _dataStorePath = Path.Combine(CloudTokenStore.CloudDirectory, "gdrive");
        Directory.CreateDirectory(_dataStorePath);

        // Restore previously cached credentials from the token store. If the
        // user never signed in on this machine the call is a no-op.
        if (!string.IsNullOrWhiteSpace(_clientId) && !string.IsNullOrWhiteSpace(_clientSecret))
        {
            // The task is discarded, so the constructor returns at once and IsSignedIn stays false
            // until the restore finishes; its exceptions are caught and logged inside the method.
            _ = TryRestoreSessionAsync();
        }
    }

    private async Task TryRestoreSessionAsync()
    {
        try
        {
            // With no cached token the broker would start the interactive browser consent flow,
            // which a silent restore must not do, so an empty store ends the restore here.
            if (!Directory.Exists(_dataStorePath) || !Directory.EnumerateFiles(_dataStorePath).Any())
                return;

            var dataStore = new FileDataStore(_dataStorePath, fullPath: true);
            // The store key "user" must match the one SignInAsync uses, or the cached token would
            // not be found.
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = _clientId, ClientSecret = _clientSecret },
                [DriveService.Scope.DriveFile],
                user: "user",
                CancellationToken.None,
                dataStore);

            _service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = AppName,
            });

            // Account info is fetched before the flag is set; a failure there is logged inside
            // FetchAccountInfoAsync and does not undo the restore.
            await FetchAccountInfoAsync();
            _isSignedIn = true;
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GoogleDriveProvider.TryRestoreSession");
        }
    }

    private async Task FetchAccountInfoAsync()
    {
        if (_service is null) return;

        try
        {
            var aboutRequest = _service.About.Get();
            // The fields mask limits the About response to the user block, which is all that is
            // read.
            aboutRequest.Fields = "user";
            var about = await aboutRequest.ExecuteAsync();
            _accountEmail = about.User?.EmailAddress;
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GoogleDriveProvider.FetchAccountInfo");
        }
    }

    public async Task<bool> SignInAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
        {
            // Without credentials the OAuth flow cannot run, so the caller just gets false and a
            // warning in the log.
            FileLogger.LogWarning("Google Drive client id/secret not configured; sign-in skipped.", "GoogleDriveProvider");
            return false;
        }

        try
        {
            var dataStore = new FileDataStore(_dataStorePath, fullPath: true);
            // With an empty store this opens the browser consent flow; the single key "user" means
            // one Google account per data store, and the DriveFile scope limits access to files
            // this app creates or opens.
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = _clientId, ClientSecret = _clientSecret },
                [DriveService.Scope.DriveFile],
                user: "user",
                ct,
                dataStore);

            _service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = AppName,
            });

            await FetchAccountInfoAsync();
            _isSignedIn = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled ct is reported as false without a log entry.
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GoogleDriveProvider.SignIn");
            return false;
        }
    }

    public Task SignOutAsync()
    {
        try
        {
            if (Directory.Exists(_dataStorePath))
            {
                foreach (var file in Directory.EnumerateFiles(_dataStorePath))
                {
                    // Each delete is wrapped on its own so that one file that cannot be removed
                    // does not stop the others.
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GoogleDriveProvider.SignOut");
        }

        // In-memory state is cleared even when emptying the token folder failed, so the provider
        // reports signed out either way.
        _service = null;
        _accountEmail = null;
        _isSignedIn = false;
        return Task.CompletedTask;
    }

    // --- Remote path helpers ---

    /// <summary>
    /// Resolve a remote POSIX-style path to a Google Drive file id by walking
    /// the parent chain from the root. Returns null if the path does not
    /// exist. The remote path is expected to use '/' separators.
    /// </summary>
    private async Task<string?> ResolvePathAsync(string remotePath, CancellationToken ct)
    {
        if (_service is null) return null;

        // For "/foo/bar.json" this gives ["foo", "bar.json"]; "/" or "" gives no parts and
        // resolves to null.
        var parts = remotePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        var parentId = "root";
        for (var i = 0; i < parts.Length; i++)
        {
            // Backslashes are escaped before quotes so the backslash added for a quote is not
            // doubled; O'Brien becomes O\'Brien inside the single-quoted query literal.
            var escaped = parts[i].Replace("\\", "\\\\").Replace("'", "\\'");
            var list = _service.Files.List();
            list.Q = $"name='{escaped}' and '{parentId}' in parents and trashed=false";
            list.Fields = "files(id,mimeType)";
            list.PageSize = 5;
            var response = await list.ExecuteAsync(ct);
            // Only the first match is used, so when one folder holds several items with the same
            // name, Drive's result order decides which id is returned.
            var file = response.Files?.FirstOrDefault();
            if (file is null) return null;

            // The last part is matched regardless of MIME type, so the returned id can belong to a
            // file or a folder.
            if (i == parts.Length - 1)
                return file.Id;

            parentId = file.Id;
        }

        return null;
    }

    /// <summary>
    /// Id of the folder that holds <paramref name="remotePath"/>, creating the missing folders on the way.
    /// </summary>
    private async Task<string> EnsureParentFolderAsync(string remotePath, CancellationToken ct)
    {
        var parentId = "root";
        // SkipLast(1) drops the file name: "/a/b/c.json" walks "a" then "b", and a single-segment
        // path like "c.json" returns "root" without any request.
        foreach (var name in remotePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1))
        {
            var escaped = name.Replace("\\", "\\\\").Replace("'", "\\'");
            // Callers must have checked _service first; UploadAsync does so before calling this.
            var list = _service!.Files.List();
            // The MIME filter means a plain file with the same name is not taken as the folder,
            // and a new folder is created beside it.
            list.Q = $"name='{escaped}' and '{parentId}' in parents and mimeType='{FolderMimeType}' and trashed=false";
            list.Fields = "files(id)";
            var folder = (await list.ExecuteAsync(ct)).Files?.FirstOrDefault();
            if (folder is null)
            {
                var create = _service.Files.Create(new Google.Apis.Drive.v3.Data.File
                {
                    Name = name, MimeType = FolderMimeType, Parents = [parentId],
                });
                create.Fields = "id";
                folder = await create.ExecuteAsync(ct);
            }
            parentId = folder.Id;
        }
        return parentId;
    }

    // --- CRUD ---

    public async Task<IReadOnlyList<CloudFileInfo>> ListAsync(string remoteFolder, CancellationToken ct)
    {
        if (_service is null) return Array.Empty<CloudFileInfo>();
        try
        {
            string folderId;
            // An empty or "/" folder lists the Drive root without a resolve step; any other path
            // that does not resolve yields an empty list.
            if (string.IsNullOrEmpty(remoteFolder) || remoteFolder == "/")
            {
                folderId = "root";
            }
            else
            {
                var resolved = await ResolvePathAsync(remoteFolder, ct);
                if (resolved is null) return Array.Empty<CloudFileInfo>();
                folderId = resolved;
            }

            var list = _service.Files.List();
            list.Q = $"'{folderId}' in parents and trashed=false";
            list.Fields = "files(id,name,mimeType,size,modifiedTime,md5Checksum,headRevisionId,parents)";
            list.PageSize = 200;
            var response = await list.ExecuteAsync(ct);
            // Builds the returned path: "/docs/" becomes "/docs", giving "docs/a.json" after
            // TrimStart, while the root case "" gives "/a.json" and then "a.json".
            var folder = (remoteFolder ?? string.Empty).TrimEnd('/');
            return (response.Files ?? new List<Google.Apis.Drive.v3.Data.File>())
                .Where(f => f.MimeType != FolderMimeType)
                .Select(f =>
                    new CloudFileInfo(
                        $"{folder}/{f.Name}".TrimStart('/'),
                        f.Name!,
                        f.Size ?? 0,
                        f.ModifiedTimeDateTimeOffset?.UtcDateTime ?? DateTime.MinValue,
                        f.HeadRevisionId ?? f.Md5Checksum ?? string.Empty))
                .ToList();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GoogleDriveProvider.List");
            return Array.Empty<CloudFileInfo>();
        }
    }

    public async Task<CloudFileInfo?> UploadAsync(string remotePath, byte[] content, string? etag, CancellationToken ct)
    {
        if (_service is null) return null;

        try
        {
            // The existing id decides between creating a new file and replacing the content of the
            // one already at that path.
            var existingId = await ResolvePathAsync(remotePath, ct);
            using var ms = new MemoryStream(content);

            if (existingId is null)
            {
                var file = new Google.Apis.Drive.v3.Data.File
                {
                    Name = Path.GetFileName(remotePath.TrimEnd('/')),
                    Parents = [await EnsureParentFolderAsync(remotePath, ct)],
                };
                var createReq = _service.Files.Create(file, ms, "application/octet-stream");
                createReq.Fields = MetadataFields;
                var createProgress = await createReq.UploadAsync(ct);
                // UploadAsync reports failures through the returned progress object, so its
                // Exception must be checked here.
                if (createProgress.Exception is not null)
                {
                    FileLogger.LogError(createProgress.Exception, "GoogleDriveProvider.UploadCreate");
                    return null;
                }
                var created = createReq.ResponseBody;
                // The reported size falls back to the byte count sent and the time to the current
                // UTC time when Drive omits them.
                return created is null ? null :
                    new CloudFileInfo(remotePath, created.Name, created.Size ?? content.Length,
                        created.ModifiedTimeDateTimeOffset?.UtcDateTime ?? DateTime.UtcNow,
                        created.HeadRevisionId ?? created.Md5Checksum ?? string.Empty);
            }
            else
            {
                // Empty metadata means only the content is replaced; the file keeps its name and
                // parents.
                var updates = new Google.Apis.Drive.v3.Data.File();
                var updateReq = _service.Files.Update(updates, existingId, ms, "application/octet-stream");
                updateReq.Fields = MetadataFields;
                var updateProgress = await updateReq.UploadAsync(ct);
                if (updateProgress.Exception is not null)
                {
                    FileLogger.LogError(updateProgress.Exception, "GoogleDriveProvider.UploadUpdate");
                    return null;
                }
                var updated = updateReq.ResponseBody;
                return updated is null ? null :
                    new CloudFileInfo(remotePath, updated.Name, updated.Size ?? content.Length,
                        updated.ModifiedTimeDateTimeOffset?.UtcDateTime ?? DateTime.UtcNow,
                        updated.HeadRevisionId ?? updated.Md5Checksum ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"GoogleDriveProvider.Upload({remotePath})");
            return null;
        }
    }

    public async Task<(byte[] Content, CloudFileInfo Info)?> DownloadAsync(string remotePath, CancellationToken ct)
    {
        if (_service is null) return null;

        try
        {
            var id = await ResolvePathAsync(remotePath, ct);
            if (id is null) return null;

            // Metadata and content need two separate requests against the same id.
            var metaReq = _service.Files.Get(id);
            metaReq.Fields = MetadataFields;
            var meta = await metaReq.ExecuteAsync(ct);

            using var ms = new MemoryStream();
            // A fresh Get request is used for the media download, filling ms with the file bytes.
            var progress = await _service.Files.Get(id).DownloadAsync(ms, ct);
            if (progress.Exception is not null)
            {
                FileLogger.LogError(progress.Exception, "GoogleDriveProvider.Download");
                return null;
            }

            var content = ms.ToArray();
            var info = new CloudFileInfo(remotePath, meta.Name, meta.Size ?? content.Length,
                meta.ModifiedTimeDateTimeOffset?.UtcDateTime ?? DateTime.UtcNow,
                meta.HeadRevisionId ?? meta.Md5Checksum ?? string.Empty);
            return (content, info);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"GoogleDriveProvider.Download({remotePath})");
            return null;
        }
    }

    public async Task<bool> DeleteAsync(string remotePath, CancellationToken ct)
    {
        if (_service is null) return false;

        try
        {
            var id = await ResolvePathAsync(remotePath, ct);
            // A path that does not resolve counts as already deleted, so deleting twice still
            // returns true.
            if (id is null) return true;

            // Drive's files.delete removes the item permanently rather than moving it to the
            // trash.
            await _service.Files.Delete(id).ExecuteAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"GoogleDriveProvider.Delete({remotePath})");
            return false;
        }
    }

    /// <summary>
    /// Drive's MIME type for folders, used both to skip folders in listings and to find or create
    /// them.
    /// </summary>
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    /// <summary>
    /// Fields mask for create, update and get, covering every property read into CloudFileInfo.
    /// </summary>
    private const string MetadataFields = "id,name,size,modifiedTime,md5Checksum,headRevisionId,parents";
}
