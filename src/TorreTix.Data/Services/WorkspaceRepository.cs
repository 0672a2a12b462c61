using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class WorkspaceRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public WorkspaceRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>All workspaces, most recently opened first.</summary>
    public async Task<IReadOnlyList<WorkspaceEntity>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.Workspaces.OrderByDescending(w => w.LastOpenedAt).ToListAsync();
    }

    public async Task<WorkspaceEntity?> GetByRootPathAsync(string rootPath)
    {
        await using var db = _factory.CreateDbContext();
        // An exact comparison with no path normalization here, so the path must be passed in the
        // form it was saved in.
        return await db.Workspaces.FirstOrDefaultAsync(w => w.RootPath == rootPath);
    }

    /// <summary>Insert (Id == 0) or update; returns the saved workspace with its Id.</summary>
    public async Task<WorkspaceEntity> SaveAsync(WorkspaceEntity workspace)
    {
        await using var db = _factory.CreateDbContext();
        // Update writes every column, so a copy loaded before MarkOpenedAsync or
        // UpdateIndexStatsAsync puts back its older LastOpenedAt, FileCount and LastIndexedAt.
        if (workspace.Id == 0)
            db.Workspaces.Add(workspace);
        else
            db.Workspaces.Update(workspace);
        await db.SaveChangesAsync();
        // SaveChanges has filled in the Id of an added instance, so the same object is returned.
        return workspace;
    }

    public async Task UpdateIndexStatsAsync(int workspaceId, int fileCount)
    {
        await using var db = _factory.CreateDbContext();
        var w = await db.Workspaces.FindAsync(workspaceId);
        if (w is null) return;
        w.FileCount = fileCount;
        // UTC, like LastOpenedAt.
        w.LastIndexedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task MarkOpenedAsync(int workspaceId)
    {
        await using var db = _factory.CreateDbContext();
        var w = await db.Workspaces.FindAsync(workspaceId);
        if (w is null) return;
        w.LastOpenedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
