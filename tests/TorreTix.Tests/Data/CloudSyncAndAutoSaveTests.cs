/*
 * Tests two DbTest-backed repositories. Cloud sync state is keyed by local path together with
 * provider. Autosave entries record a file under the test folder and can be touched, recovered,
 * removed or cleaned up by age.
 */
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class CloudSyncAndAutoSaveTests : DbTest
{
    [Fact]
    public async Task Cloud_sync_state_is_upserted_by_local_path_and_provider()
    {
        var repo = new CloudSyncStateRepository(this);
        await repo.SaveAsync(new CloudSyncStateEntity { LocalPath = "/v/a.md", ProviderId = "gdrive", LastKnownEtag = "1" });
        await repo.SaveAsync(new CloudSyncStateEntity { LocalPath = "/v/a.md", ProviderId = "gdrive", LastKnownEtag = "2", LastSyncedSize = 5 });
        // The same path with another provider is a separate row.
        await repo.SaveAsync(new CloudSyncStateEntity { LocalPath = "/v/a.md", ProviderId = "other", LastKnownEtag = "9" });

        var state = await repo.GetByLocalPathAsync("/v/a.md", "gdrive");
        // The second save replaced the first row's etag and size instead of adding a row.
        Assert.Equal(("2", 5L), (state!.LastKnownEtag, state.LastSyncedSize));
        using (var db = CreateDbContext()) Assert.Equal(2, db.CloudSyncStates.Count());

        // Deleting by path and provider leaves the other provider's row in place.
        await repo.DeleteByLocalPathAsync("/v/a.md", "gdrive");
        Assert.Null(await repo.GetByLocalPathAsync("/v/a.md", "gdrive"));
        Assert.NotNull(await repo.GetByLocalPathAsync("/v/a.md", "other"));
    }

    [Fact]
    public async Task Autosave_entries_are_recovered_once_and_removed()
    {
        var repo = new AutoSaveRepository(this);
        var entry = await repo.CreateEntryAsync("/docs/a.md", Path.Combine(Folder, "a.autosave"), "a.md");
        // An unsaved document is recorded with an empty path.
        var other = await repo.CreateEntryAsync("", Path.Combine(Folder, "b.autosave"), "Untitled");
        await repo.TouchEntryAsync(entry.Id);

        // Oldest save first: touching the first entry moved it behind the second.
        Assert.Equal([other.Id, entry.Id], (await repo.GetUnrecoveredEntriesAsync()).Select(e => e.Id));
        // Once recovered or removed, an entry no longer counts as unrecovered.
        await repo.MarkRecoveredAsync(entry.Id);
        await repo.RemoveEntryAsync(other.Id);

        Assert.Empty(await repo.GetUnrecoveredEntriesAsync());
    }

    [Fact]
    public async Task Cleanup_removes_old_entries_and_their_files_only()
    {
        var repo = new AutoSaveRepository(this);
        var oldFile = Path.Combine(Folder, "old.autosave");
        var newFile = Path.Combine(Folder, "new.autosave");
        File.WriteAllText(oldFile, "old");
        File.WriteAllText(newFile, "new");
        var old = await repo.CreateEntryAsync("/a", oldFile, "a");
        await repo.CreateEntryAsync("/b", newFile, "b");
        using (var db = CreateDbContext())
        {
            // SavedAt is set directly through a context to make one entry eight days old.
            db.AutoSaveEntries.Find(old.Id)!.SavedAt = DateTime.UtcNow.AddDays(-8);
            db.SaveChanges();
        }

        // With a seven-day limit, only the eight-day-old entry and its file are removed.
        await repo.CleanupOldEntriesAsync(TimeSpan.FromDays(7));

        Assert.Equal(["b"], (await repo.GetUnrecoveredEntriesAsync()).Select(e => e.FileName));
        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
    }
}
