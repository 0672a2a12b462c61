using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class SnippetRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public SnippetRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>All snippets, built-ins first, then by trigger.</summary>
    public async Task<IReadOnlyList<SnippetEntity>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        return await db.Snippets
            .OrderByDescending(s => s.IsBuiltIn)
            .ThenBy(s => s.Trigger)
            .ToListAsync();
    }

    /// <summary>The snippet whose trigger matches, ignoring case.</summary>
    public async Task<SnippetEntity?> GetByTriggerAsync(string trigger)
    {
        await using var db = _factory.CreateDbContext();
        // Trigger uses the NOCASE collation, so the database compares ignoring case. SQLite's
        // NOCASE folds only ASCII letters.
        return await db.Snippets.FirstOrDefaultAsync(s => s.Trigger == trigger);
    }

    /// <summary>
    /// Insert (Id == 0) or update. Throws <see cref="InvalidOperationException"/> when another
    /// snippet already uses the trigger (ignoring case).
    /// </summary>
    public async Task SaveAsync(SnippetEntity snippet)
    {
        await using var db = _factory.CreateDbContext();
        // The snippet itself is excluded, so re-saving with its own trigger passes. A new snippet
        // has Id 0, so any match counts.
        if (await db.Snippets.AnyAsync(s => s.Trigger == snippet.Trigger && s.Id != snippet.Id))
            throw new InvalidOperationException($"Trigger '{snippet.Trigger}' is already used by another snippet");

        // An Id with no row is inserted as a new snippet, with Id reset so the database assigns
        // one.
        var existing = snippet.Id == 0 ? null : await db.Snippets.FindAsync(snippet.Id);
        if (existing is null)
        {
            snippet.Id = 0;
            db.Snippets.Add(snippet);
        }
        else
        {
            // Only these fields are copied. IsBuiltIn, UseCount and LastUsedAt keep their stored
            // values.
            existing.Trigger = snippet.Trigger;
            existing.Body = snippet.Body;
            existing.Category = snippet.Category;
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.Snippets.FindAsync(id);
        // Built-in snippets are never deleted. An unknown id does nothing.
        if (e is not null && !e.IsBuiltIn)
        {
            db.Snippets.Remove(e);
            await db.SaveChangesAsync();
        }
    }

    public async Task IncrementUseAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.Snippets.FindAsync(id);
        if (e is null) return;
        e.UseCount++;
        // UTC.
        e.LastUsedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
