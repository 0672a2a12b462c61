using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class ScrapingTemplateRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ScrapingTemplateRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<IReadOnlyList<ScrapingTemplateEntity>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.ScrapingTemplates.OrderBy(t => t.Name).ToListAsync();
    }

    /// <summary>Insert (Id == 0) or update.</summary>
    public async Task SaveAsync(ScrapingTemplateEntity template)
    {
        await using var db = _factory.CreateDbContext();
        // Update marks every column modified, so a template loaded in an earlier context is
        // written back in full.
        if (template.Id == 0)
            db.ScrapingTemplates.Add(template);
        else
            db.ScrapingTemplates.Update(template);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.ScrapingTemplates.FindAsync(id);
        // An unknown id does nothing.
        if (e is null) return;
        db.ScrapingTemplates.Remove(e);
        await db.SaveChangesAsync();
    }
}
