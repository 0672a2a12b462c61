/*
 * Reads, writes and deletes document template rows, where only rows with IsBuiltIn false count as
 * custom. Each method opens its own short-lived context from the factory and disposes it on
 * return, so returned entities are not tracked and an edit persists only when passed back to
 * SaveAsync.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class DocumentTemplateRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public DocumentTemplateRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<IReadOnlyList<DocumentTemplateEntity>> GetAllCustomAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.DocumentTemplates
            .Where(t => !t.IsBuiltIn)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync();
    }

    public async Task<DocumentTemplateEntity?> GetByIdAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        return await db.DocumentTemplates.FindAsync(id);
    }

    public async Task<int> SaveAsync(DocumentTemplateEntity template)
    {
        await using var db = _factory.CreateDbContext();
        // An Id of 0 marks a new template; any other Id is treated as an update of that row.
        if (template.Id == 0)
        {
            template.CreatedAt = DateTime.UtcNow;
            db.DocumentTemplates.Add(template);
        }
        else
        {
            var existing = await db.DocumentTemplates.FindAsync(template.Id);
            // An Id with no matching row saves nothing and returns 0.
            if (existing is null) return 0;
            // Only these five fields are copied, so IsBuiltIn and CreatedAt keep their stored
            // values.
            existing.Name = template.Name;
            existing.Description = template.Description;
            existing.Content = template.Content;
            existing.Category = template.Category;
            existing.DocumentType = template.DocumentType;
        }
        await db.SaveChangesAsync();
        return template.Id;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.DocumentTemplates.FindAsync(id);
        // A missing Id or a built-in template is skipped without error.
        if (e is not null && !e.IsBuiltIn)
        {
            db.DocumentTemplates.Remove(e);
            await db.SaveChangesAsync();
        }
    }

    public async Task<int> GetCustomCountAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.DocumentTemplates.CountAsync(t => !t.IsBuiltIn);
    }
}
