using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>The [[wiki links]] between the files of a workspace.</summary>
public class BacklinkRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public BacklinkRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>
    /// Links that point at the document titled <paramref name="targetTitle"/> (its file name without
    /// extension), by their link text or by the file they resolved to, ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<BacklinkEntity>> GetIncomingAsync(int workspaceId, string targetTitle)
    {
        await using var db = _factory.CreateDbContext();
        var links = await db.Backlinks
            .Where(b => b.WorkspaceId == workspaceId)
            .OrderBy(b => b.SourceFilePath).ThenBy(b => b.SourceOffset)
            .ToListAsync();
        return links.Where(b =>
                string.Equals(b.TargetTitle, targetTitle, StringComparison.OrdinalIgnoreCase) ||
                (b.TargetFilePath is { } p &&
                 string.Equals(Path.GetFileNameWithoutExtension(p), targetTitle, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>The distinct link titles used in the workspace.</summary>
    public async Task<IReadOnlyList<string>> GetAllTitlesAsync(int workspaceId)
    {
        await using var db = _factory.CreateDbContext();
        var titles = await db.Backlinks
            .Where(b => b.WorkspaceId == workspaceId)
            .Select(b => b.TargetTitle)
            .ToListAsync();
        return titles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Replaces all links that start in <paramref name="sourceFilePath"/> with <paramref name="links"/>.</summary>
    public async Task ReplaceForSourceAsync(int workspaceId, string sourceFilePath, IEnumerable<BacklinkEntity> links)
    {
        await using var db = _factory.CreateDbContext();
        db.Backlinks.RemoveRange(db.Backlinks.Where(b => b.WorkspaceId == workspaceId && b.SourceFilePath == sourceFilePath));
        db.Backlinks.AddRange(links);
        await db.SaveChangesAsync();
    }
}
