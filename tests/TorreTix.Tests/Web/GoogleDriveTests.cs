/*
 * Tests GoogleDriveProvider file operations and CloudSyncService syncing over Google Drive. Before
 * each test, InitializeAsync writes a fresh OAuth token where FileDataStore reads it, then signs
 * in, so no test needs interaction. The first test uploads, updates with an etag, lists, downloads
 * and deletes a file in nested folders. The sync tests use an in-memory state store and Touch,
 * which pushes modification times forward, to produce local edits, remote edits and conflicts,
 * then check that each conflict resolution leaves a later sync without conflict. The xUnit
 * collection keeps these tests from running in parallel with others that share the
 * application-data folder.
 */
using System.Text;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using TorreTix.Core.Services;
using TorreTix.Tests.Data;
using TorreTix.Web.Services.CloudProviders;

namespace TorreTix.Tests.Web;

/// <summary>
/// Google Drive through the provider and the Drive stand-in. The application-data folder points at a temp
/// folder, where the test stores a valid token for Google.Apis.Auth's FileDataStore to find (no browser).
/// </summary>
[Collection(nameof(AppDataFolder))]
public class GoogleDriveTests : IAsyncLifetime
{
    /// <summary>
    /// Gives each test its own home folder; DisposeAsync removes it.
    /// </summary>
    private readonly TempAppData _appData = new();
    private GoogleDriveProvider _drive = null!;

    public async Task InitializeAsync()
    {
        // Builds a three-part token whose middle segment is unpadded base64 JSON carrying the
        // email claim; the trimmed padding follows the JWT segment convention, and AccountEmail is
        // later expected to show that email.
        var idToken = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"email":"ana@example.com"}""")).TrimEnd('=') + ".sig";
        // fullPath: true makes FileDataStore use this folder as given, not a folder under the
        // user's application data; the token is stored under the key "user".
        await new FileDataStore(Path.Combine(_appData.Home, "TorreTix", "cloud", "gdrive"), fullPath: true).StoreAsync("user", new TokenResponse
        {
            AccessToken = "ya29.test", RefreshToken = "1//refresh", TokenType = "Bearer", ExpiresInSeconds = 3600,
            Scope = "https://www.googleapis.com/auth/drive.file", IdToken = idToken, IssuedUtc = DateTime.UtcNow,
        });
        // IssuedUtc is now and the lifetime is 3600 seconds, so the stored token is still current
        // when the provider signs in below.
        _drive = new GoogleDriveProvider("client-id.apps.googleusercontent.com", "client-secret");
        Assert.True(await _drive.SignInAsync(CancellationToken.None));
    }

    public Task DisposeAsync()
    {
        _appData.Dispose();
        return Task.CompletedTask;
    }

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task Files_in_nested_folders_are_uploaded_listed_downloaded_and_deleted()
    {
        var ct = CancellationToken.None;
        Assert.Equal("ana@example.com", _drive.AccountEmail);

        // A null etag creates the file; the second upload passes the etag from the first as its
        // expected version.
        var created = await _drive.UploadAsync("books/draft/ch1.md", Bytes("Once"), null, ct);
        var updated = await _drive.UploadAsync("books/draft/ch1.md", Bytes("Once upon"), created!.Etag, ct);
        // Listing the folder gives the file with its full path, and Assert.Single requires exactly
        // one entry.
        var listed = Assert.Single(await _drive.ListAsync("books/draft", ct));
        var downloaded = await _drive.DownloadAsync("books/draft/ch1.md", ct);

        Assert.NotEqual(created.Etag, updated!.Etag);
        // "Once upon" is 9 UTF-8 bytes, and the listed etag must match the one from the update.
        Assert.Equal(("books/draft/ch1.md", 9L, updated.Etag), (listed.Path, listed.Size, listed.Etag));
        Assert.Equal("Once upon", Encoding.UTF8.GetString(downloaded!.Value.Content));
        Assert.True(await _drive.DeleteAsync("books/draft/ch1.md", ct));
        // After the delete, a download returns null rather than throwing, and the folder lists
        // empty.
        Assert.Null(await _drive.DownloadAsync("books/draft/ch1.md", ct));
        Assert.Empty(await _drive.ListAsync("books/draft", ct));
    }

    [Fact]
    public async Task Sync_pushes_local_edits_pulls_remote_ones_and_flags_conflicts()
    {
        var ct = CancellationToken.None;
        var local = Path.Combine(_appData.Home, "ch1.md");
        await File.WriteAllTextAsync(local, "draft one");
        // A new state store has no record for the file, so the first sync treats the local file as
        // the one to push.
        var sync = new CloudSyncService([_drive], new MemoryStateStore());
        async Task<string> Remote() => Encoding.UTF8.GetString((await _drive.DownloadAsync("book/ch1.md", ct))!.Value.Content);

        // Flags reduces the result to (Success, Conflict); the first sync succeeds with no
        // conflict.
        Assert.Equal((true, false), Flags(await sync.SyncFileAsync(local, "gdrive", "book/ch1.md", ct)));
        Assert.Equal("draft one", await Remote());

        // This upload goes around the sync service, so only the remote side changed and the next
        // sync pulls it into the local file.
        await _drive.UploadAsync("book/ch1.md", Bytes("draft two"), null, ct);
        await sync.SyncFileAsync(local, "gdrive", "book/ch1.md", ct);
        Assert.Equal("draft two", await File.ReadAllTextAsync(local));

        // Touch moves the modification time forward, so the sync sees a local edit and pushes
        // "draft 2!!".
        Touch(local, "draft 2!!");
        await sync.SyncFileAsync(local, "gdrive", "book/ch1.md", ct);
        Assert.Equal("draft 2!!", await Remote());

        Touch(local, "local three");
        await _drive.UploadAsync("book/ch1.md", Bytes("remote three"), null, ct);
        // Both sides changed since the last sync, so the result is a conflict that still counts as
        // Success and carries the remote bytes.
        var conflict = await sync.SyncFileAsync(local, "gdrive", "book/ch1.md", ct);
        Assert.Equal((true, true, "remote three"), (conflict.Success, conflict.Conflict, Encoding.UTF8.GetString(conflict.RemoteContent!)));
    }

    [Fact]
    public async Task Each_conflict_resolution_leaves_the_file_in_sync()
    {
        var ct = CancellationToken.None;
        var local = Path.Combine(_appData.Home, "ch2.md");
        var sync = new CloudSyncService([_drive], new MemoryStateStore());
        // Changes both sides and asserts that the sync reports a conflict; each round depends on
        // the previous resolution having left the file in sync.
        async Task Conflict(string mine, string theirs)
        {
            Touch(local, mine);
            await _drive.UploadAsync("book/ch2.md", Bytes(theirs), null, ct);
            Assert.True((await sync.SyncFileAsync(local, "gdrive", "book/ch2.md", ct)).Conflict);
        }
        async Task<string> Remote() => Encoding.UTF8.GetString((await _drive.DownloadAsync("book/ch2.md", ct))!.Value.Content);
        // A further sync without conflict shows that the resolution updated the stored sync state.
        async Task AssertInSync() => Assert.False((await sync.SyncFileAsync(local, "gdrive", "book/ch2.md", ct)).Conflict);

        await Conflict("mine 1", "theirs 1");
        await sync.ResolveConflictAsync(local, "gdrive", "book/ch2.md", ConflictResolution.KeepBoth, null, ct);
        // KeepBoth writes the remote copy next to the local file at the path BuildConflictPath
        // gives.
        Assert.Equal("theirs 1", await File.ReadAllTextAsync(CloudSyncService.BuildConflictPath(local)));
        await AssertInSync();

        await Conflict("mine 2", "theirs 2");
        await sync.ResolveConflictAsync(local, "gdrive", "book/ch2.md", ConflictResolution.KeepLocal, null, ct);
        // KeepLocal pushes the local text to Drive.
        Assert.Equal("mine 2", await Remote());
        await AssertInSync();

        await Conflict("mine 3", "theirs 3");
        await sync.ResolveConflictAsync(local, "gdrive", "book/ch2.md", ConflictResolution.KeepRemote, null, ct);
        // KeepRemote overwrites the local file with the remote text.
        Assert.Equal("theirs 3", await File.ReadAllTextAsync(local));
        await AssertInSync();

        await Conflict("mine 4", "theirs 4");
        // Merged writes the given bytes to both sides.
        await sync.ResolveConflictAsync(local, "gdrive", "book/ch2.md", ConflictResolution.Merged, Bytes("mine+theirs"), ct);
        Assert.Equal(("mine+theirs", "mine+theirs"), (await File.ReadAllTextAsync(local), await Remote()));
        await AssertInSync();
    }

    private static (bool, bool) Flags(SyncResult r) => (r.Success, r.Conflict);

    /// <summary>Writes the file as a later edit does (a newer modification time).</summary>
    private static void Touch(string path, string text)
    {
        // Starting from the file's current time and adding 5 seconds makes the time move forward
        // even when writes follow each other within the same second; a missing file starts from
        // now.
        var before = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow;
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, before.AddSeconds(5));
    }

    private sealed class MemoryStateStore : ICloudSyncStateStore
    {
        /// <summary>
        /// Records are keyed by (local path, provider id); SaveAsync overwrites and GetAsync gives
        /// null for an unknown key.
        /// </summary>
        private readonly Dictionary<(string, string), CloudSyncStateRecord> _records = [];
        public Task<CloudSyncStateRecord?> GetAsync(string localPath, string providerId)
            => Task.FromResult(_records.GetValueOrDefault((localPath, providerId)));
        public Task SaveAsync(CloudSyncStateRecord record)
        {
            _records[(record.LocalPath, record.ProviderId)] = record;
            return Task.CompletedTask;
        }
        public Task DeleteAsync(string localPath, string providerId)
        {
            _records.Remove((localPath, providerId));
            return Task.CompletedTask;
        }
    }
}
