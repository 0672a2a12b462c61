/*
 * Reads and writes the per-file text index behind global search and wiki-link lookup. UpsertAsync
 * stores a file's text keyed by workspace and path. SearchAsync narrows rows in the database with
 * a LIKE pattern and then finds matching lines in memory. FindRelativePathByFileNameAsync resolves
 * a link target to a stored path, and RemoveMissingAsync prunes rows and backlinks of files not in
 * a given list. Every call opens its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>The indexed text of each workspace file, for global search and wiki-link resolution.</summary>
public class DocumentIndexRepository : IDocumentIndexLookup
{
    /// <summary>
    /// A hit line longer than this is cut to 200 characters and an ellipsis is appended.
    /// </summary>
    private const int MaxSnippetLength = 200;
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public DocumentIndexRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<IReadOnlyList<DocumentIndexEntity>> GetForWorkspaceAsync(int workspaceId)
    {
        await using var db = _factory.CreateDbContext();
        return await db.DocumentIndex
            .Where(d => d.WorkspaceId == workspaceId)
            .OrderBy(d => d.FilePath)
            .ToListAsync();
    }

    /// <summary>
    /// Files whose text contains <paramref name="query"/> (ignoring case), in one workspace or in all
    /// when <paramref name="workspaceId"/> is null; most hits first, at most <paramref name="maxResults"/> files.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(int? workspaceId, string query, int maxResults)
    {
        // A blank or empty query returns no results instead of matching every file.
        if (string.IsNullOrWhiteSpace(query)) return [];
        await using var db = _factory.CreateDbContext();
        // Backslash, percent and underscore in the query are escaped with a backslash, which is
        // passed as the LIKE escape character below, so they match literally; for example 50%_off
        // becomes %50\%\_off%.
        var pattern = "%" + query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The LIKE filter only narrows the candidates, and its case handling depends on the
        // database; the line scan below decides the hits, ignoring case.
        var docs = await db.DocumentIndex
            .Where(d => workspaceId == null || d.WorkspaceId == workspaceId)
            .Where(d => EF.Functions.Like(d.ContentBlob, pattern, "\\"))
            .ToListAsync();

        var results = new List<SearchResult>();
        foreach (var d in docs)
        {
            var hits = new List<SearchHit>();
            // Lines are split on '\n' only, so a trailing '\r' remains until Trim strips it from
            // the snippet; hit line numbers are 1-based.
            var lines = d.ContentBlob.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                var line = lines[i].Trim();
                hits.Add(new SearchHit(i + 1, line.Length > MaxSnippetLength ? line[..MaxSnippetLength] + "…" : line));
            }
            // A file matched by LIKE but with no single line containing the query, such as a query
            // that spans a line break, is left out.
            if (hits.Count > 0) results.Add(new SearchResult(d.WorkspaceId, d.FilePath, d.FileName, hits));
        }
        // Sorting and Take run in memory after all candidate files are loaded; files with 5, 2 and
        // 2 hits come out as the 5-hit file first, then the two 2-hit files by path.
        return results
            .OrderByDescending(r => r.Hits.Count)
            .ThenBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }

    /// <summary>Relative path of the workspace file named <paramref name="fileName"/> (with extension, ignoring case).</summary>
    public async Task<string?> FindRelativePathByFileNameAsync(int workspaceId, string fileName)
    {
        await using var db = _factory.CreateDbContext();
        // Rows match in the database only when their FileName equals the name without its
        // extension, ignoring case; for Notes.md that is notes, and the filter below then keeps
        // only paths whose file name is Notes.md.
        var bare = Path.GetFileNameWithoutExtension(fileName);
        var candidates = await db.DocumentIndex
            .Where(d => d.WorkspaceId == workspaceId && d.FileName.ToLower() == bare.ToLower())
            .Select(d => d.FilePath)
            .ToListAsync();
        // When several paths share the file name, the shortest wins, so Notes.md comes before
        // a/Notes.md.
        return candidates
            .Where(p => string.Equals(Path.GetFileName(p), fileName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Length)
            .FirstOrDefault();
    }

    /// <summary>Insert or update the row of (WorkspaceId, FilePath).</summary>
    public async Task UpsertAsync(DocumentIndexEntity doc)
    {
        await using var db = _factory.CreateDbContext();
        var existing = await db.DocumentIndex
            .FirstOrDefaultAsync(d => d.WorkspaceId == doc.WorkspaceId && d.FilePath == doc.FilePath);
        if (existing is null)
        {
            // Id is reset to 0 so the insert gets a generated key rather than a stale one.
            doc.Id = 0;
            db.DocumentIndex.Add(doc);
        }
        else
        {
            // WorkspaceId and FilePath are the match key and are left unchanged.
            existing.FileName = doc.FileName;
            existing.LastIndexedAt = doc.LastIndexedAt;
            existing.FileModifiedAt = doc.FileModifiedAt;
            existing.WordCount = doc.WordCount;
            existing.ContentBlob = doc.ContentBlob;
            doc.Id = existing.Id;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Drops the rows, and the backlinks, of workspace files that are not in <paramref name="presentPaths"/>.</summary>
    public async Task RemoveMissingAsync(int workspaceId, IReadOnlyCollection<string> presentPaths)
    {
        await using var db = _factory.CreateDbContext();
        // The set uses the default ordinal comparer, so a path must match the stored FilePath
        // exactly, including case.
        var present = new HashSet<string>(presentPaths);
        var gone = (await db.DocumentIndex.Where(d => d.WorkspaceId == workspaceId).ToListAsync())
            .Where(d => !present.Contains(d.FilePath)).ToList();
        // Backlinks are pruned only by their source file; links that point at a removed file are
        // kept.
        var goneLinks = (await db.Backlinks.Where(b => b.WorkspaceId == workspaceId).ToListAsync())
            .Where(b => !present.Contains(b.SourceFilePath)).ToList();
        // Both removals are saved together in one SaveChanges.
        db.DocumentIndex.RemoveRange(gone);
        db.Backlinks.RemoveRange(goneLinks);
        await db.SaveChangesAsync();
    }
}
