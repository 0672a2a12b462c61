using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>WordPress sites; the application password is stored protected by <see cref="DpapiHelper"/>.</summary>
public class WordPressSiteRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public WordPressSiteRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    public async Task<IReadOnlyList<WordPressSite>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        var rows = await db.WordPressSites.OrderBy(s => s.Name).ToListAsync();
        // Passwords are decrypted on every load, so the returned sites carry the plain text.
        return rows.Select(e => new WordPressSite
        {
            Id = e.Id,
            Name = e.Name,
            SiteUrl = e.SiteUrl,
            Username = e.Username,
            ApplicationPassword = DpapiHelper.Unprotect(e.ApplicationPassword),
            IsConnected = e.IsConnected
        }).ToList();
    }

    /// <summary>Insert (Id == 0, the new Id is set on <paramref name="site"/>) or update.</summary>
    public async Task SaveAsync(WordPressSite site)
    {
        await using var db = _factory.CreateDbContext();
        // An Id with no row is inserted as a new site rather than failing.
        var entity = site.Id == 0 ? null : await db.WordPressSites.FindAsync(site.Id);
        if (entity is null)
        {
            entity = new WordPressSiteEntity();
            db.WordPressSites.Add(entity);
        }
        entity.Name = site.Name;
        entity.SiteUrl = site.SiteUrl;
        entity.Username = site.Username;
        // The password is protected again on every save, because the model holds only the plain
        // text.
        entity.ApplicationPassword = DpapiHelper.Protect(site.ApplicationPassword);
        entity.IsConnected = site.IsConnected;
        await db.SaveChangesAsync();
        // A new row's Id is known only after SaveChanges. It is copied back so the caller can
        // update the site later.
        site.Id = entity.Id;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.WordPressSites.FindAsync(id);
        if (e is null) return;
        db.WordPressSites.Remove(e);
        await db.SaveChangesAsync();
    }
}
