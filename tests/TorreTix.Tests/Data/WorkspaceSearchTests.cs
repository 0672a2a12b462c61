using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class WorkspaceSearchTests : DbTest
{
    private readonly WorkspaceRepository _workspaces;
    private readonly DocumentIndexRepository _index;
    private readonly BacklinkRepository _backlinks;
    private readonly DocumentIndexerService _indexer;
    private readonly string _root;

    public WorkspaceSearchTests()
    {
        _workspaces = new WorkspaceRepository(this);
        _index = new DocumentIndexRepository(this);
        _backlinks = new BacklinkRepository(this);
        _indexer = new DocumentIndexerService(_index, _backlinks);
        _root = Directory.CreateDirectory(Path.Combine(Folder, "vault")).FullName;
        Directory.CreateDirectory(Path.Combine(_root, "notes"));
        File.WriteAllText(Path.Combine(_root, "Home.md"), "Welcome\nSee [[Ideas]] and [[ideas|more ideas]].\nA rocket idea");
        File.WriteAllText(Path.Combine(_root, "notes", "Ideas.md"), "Rocket science\nrockets again: ROCKET");
        // Not a Markdown file, so it is left out of the index; FileCount is 2.
        File.WriteAllText(Path.Combine(_root, "image.png"), "rocket");
    }

    private async Task<WorkspaceEntity> IndexAsync()
    {
        // Reuses the workspace on a second pass so that reindexing keeps the same id.
        var ws = await _workspaces.GetByRootPathAsync(_root)
                 ?? await _workspaces.SaveAsync(new WorkspaceEntity { Name = "vault", RootPath = _root });
        var count = await _indexer.IndexWorkspaceAsync(ws.Id, _root, null, CancellationToken.None);
        await _workspaces.UpdateIndexStatsAsync(ws.Id, count);
        return ws;
    }

    [Fact]
    public async Task Indexed_workspace_is_searched_with_relative_paths_and_line_hits()
    {
        var ws = await IndexAsync();
        Assert.True(ws.Id > 0);
        Assert.Equal(2, (await _workspaces.GetAllAsync()).Single().FileCount);

        var results = await _index.SearchAsync(ws.Id, "rocket", 100);

        Assert.Equal(["notes/Ideas.md", "Home.md"], results.Select(r => r.FilePath));
        Assert.Equal([1, 2], results[0].Hits.Select(h => h.LineNumber));
        Assert.Equal(3, results[1].Hits.Single().LineNumber);
        // The limit caps the number of files returned.
        Assert.Single(await _index.SearchAsync(ws.Id, "rocket", 1));
        // "%" is matched as text and not as a wildcard, so nothing is found.
        Assert.Empty(await _index.SearchAsync(ws.Id, "%", 100));
    }

    [Fact]
    public async Task Backlinks_are_found_by_the_bare_title_of_the_linked_file()
    {
        var ws = await IndexAsync();

        var incoming = await _backlinks.GetIncomingAsync(ws.Id, "Ideas");

        // Both links resolve to the same file despite the alias and the case difference.
        Assert.Equal(2, incoming.Count);
        Assert.All(incoming, b => Assert.Equal("Home.md", b.SourceFilePath));
        Assert.All(incoming, b => Assert.Equal("notes/Ideas.md", b.TargetFilePath));
        // The two spellings give one title.
        Assert.Equal("Ideas", Assert.Single(await _backlinks.GetAllTitlesAsync(ws.Id)), ignoreCase: true);
        // The file name lookup ignores case.
        Assert.Equal("notes/Ideas.md", await _index.FindRelativePathByFileNameAsync(ws.Id, "ideas.md"));
    }

    [Fact]
    public async Task Reindexing_updates_changed_files_and_drops_removed_ones_with_their_links()
    {
        var ws = await IndexAsync();
        File.Delete(Path.Combine(_root, "Home.md"));
        File.WriteAllText(Path.Combine(_root, "notes", "Ideas.md"), "nothing here");

        await IndexAsync();

        Assert.Empty(await _index.SearchAsync(ws.Id, "rocket", 100));
        Assert.Equal(["notes/Ideas.md"], (await _index.GetForWorkspaceAsync(ws.Id)).Select(d => d.FilePath));
        // Links whose source file was removed are dropped with it.
        Assert.Empty(await _backlinks.GetIncomingAsync(ws.Id, "Ideas"));
    }

    [Fact]
    public async Task Workspaces_are_listed_most_recently_opened_first()
    {
        var a = await _workspaces.SaveAsync(new WorkspaceEntity { Name = "a", RootPath = "/a", LastOpenedAt = DateTime.UtcNow.AddDays(-2) });
        await _workspaces.SaveAsync(new WorkspaceEntity { Name = "b", RootPath = "/b", LastOpenedAt = DateTime.UtcNow.AddDays(-1) });

        // Marking a workspace as opened moves it ahead of the more recent one.
        await _workspaces.MarkOpenedAsync(a.Id);

        Assert.Equal(["a", "b"], (await _workspaces.GetAllAsync()).Select(w => w.Name));
    }
}
