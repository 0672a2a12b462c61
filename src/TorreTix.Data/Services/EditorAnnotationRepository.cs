/*
 * Stores and queries editor annotations, each tied to a saved document by path or to an unsaved
 * tab by tab id, with a text range given as start and length. SaveAsync upserts whole annotations,
 * while ResolveAsync and UpdateRangeAsync change single fields by Id, each stamping ModifiedAt
 * with UTC time.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class EditorAnnotationRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public EditorAnnotationRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// Upsert an annotation. Returns the entity's Id.
    public async Task<int> SaveAsync(EditorAnnotationEntity a)
    {
        await using var db = _factory.CreateDbContext();
        var now = DateTime.UtcNow;
        // Stamped on the caller's object first, so an inserted annotation carries the same time.
        a.ModifiedAt = now;

        if (a.Id == 0)
        {
            // A CreatedAt the caller already set is kept; only the default value is replaced.
            if (a.CreatedAt == default) a.CreatedAt = now;
            db.EditorAnnotations.Add(a);
        }
        else
        {
            var existing = await db.EditorAnnotations.FindAsync(a.Id);
            // A non-zero Id with no stored row is added as a new row instead of being rejected.
            if (existing is null)
            {
                if (a.CreatedAt == default) a.CreatedAt = now;
                db.EditorAnnotations.Add(a);
            }
            else
            {
                // CreatedAt is not copied, so the first creation time stays.
                existing.DocumentPath     = a.DocumentPath;
                existing.DocumentTabId    = a.DocumentTabId;
                existing.RangeStart       = a.RangeStart;
                existing.RangeLength      = a.RangeLength;
                existing.Type             = a.Type;
                existing.Author           = a.Author;
                existing.CommentText      = a.CommentText;
                existing.OriginalText     = a.OriginalText;
                existing.ReplacementText  = a.ReplacementText;
                existing.IsResolved       = a.IsResolved;
                existing.ModifiedAt       = now;
            }
        }

        await db.SaveChangesAsync();
        return a.Id;
    }

    /// Returns all annotations for a document (by path) or an unsaved tab (by GUID).
    public async Task<IReadOnlyList<EditorAnnotationEntity>> GetForDocumentAsync(
        string? documentPath, string? documentTabId)
    {
        await using var db = _factory.CreateDbContext();
        IQueryable<EditorAnnotationEntity> q = db.EditorAnnotations;
        // A non-empty path takes priority and the tab id is ignored; otherwise only rows with an
        // empty path and this tab id match.
        if (!string.IsNullOrEmpty(documentPath))
            q = q.Where(a => a.DocumentPath == documentPath);
        else
            q = q.Where(a => a.DocumentPath == string.Empty && a.DocumentTabId == documentTabId);
        // Id breaks ties between equal starts: starts 4, 10 (Id 5) and 10 (Id 3) come back as 4,
        // then 10 with Id 3, then 10 with Id 5.
        return await q.OrderBy(a => a.RangeStart).ThenBy(a => a.Id).ToListAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var a = await db.EditorAnnotations.FindAsync(id);
        if (a is not null)
        {
            db.EditorAnnotations.Remove(a);
            await db.SaveChangesAsync();
        }
    }

    public async Task ResolveAsync(int id, bool resolved)
    {
        await using var db = _factory.CreateDbContext();
        var a = await db.EditorAnnotations.FindAsync(id);
        if (a is null) return;
        a.IsResolved  = resolved;
        a.ModifiedAt  = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task UpdateRangeAsync(int id, int newStart, int newLength)
    {
        await using var db = _factory.CreateDbContext();
        var a = await db.EditorAnnotations.FindAsync(id);
        if (a is null) return;
        // Values are stored as given, with no check for negatives or against the document length.
        a.RangeStart  = newStart;
        a.RangeLength = newLength;
        a.ModifiedAt  = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
