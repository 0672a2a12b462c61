using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>Resumes, each stored as the JSON of the Core <see cref="Resume"/> model.</summary>
public class ResumeRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ResumeRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>All resumes, most recently modified first.</summary>
    public async Task<IReadOnlyList<Resume>> GetAllAsync()
    {
        await using var db = _factory.CreateDbContext();
        var rows = await db.Resumes.OrderByDescending(r => r.ModifiedAt).ThenByDescending(r => r.Id).ToListAsync();
        return rows.Select(MapToModel).ToList();
    }

    /// <summary>Insert (Id == 0) or update; returns the saved resume with its Id.</summary>
    public async Task<Resume> SaveAsync(Resume resume)
    {
        await using var db = _factory.CreateDbContext();
        var now = DateTime.UtcNow;
        var entity = resume.Id == 0 ? null : await db.Resumes.FindAsync(resume.Id);
        if (entity is null)
        {
            entity = new ResumeEntity { CreatedAt = now };
            db.Resumes.Add(entity);
        }
        entity.Name = resume.Name ?? string.Empty;
        entity.TargetRole = resume.TargetRole ?? string.Empty;
        entity.TemplateId = resume.TemplateId ?? string.Empty;
        entity.ModifiedAt = now;
        entity.ContentJson = JsonSerializer.Serialize(resume);
        await db.SaveChangesAsync();
        return MapToModel(entity);
    }

    /// <summary>Deletes a resume and its saved versions.</summary>
    public async Task DeleteAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var e = await db.Resumes.FindAsync(id);
        if (e is null) return;
        db.Resumes.Remove(e);
        db.ResumeVersions.RemoveRange(db.ResumeVersions.Where(v => v.ResumeId == id));
        await db.SaveChangesAsync();
    }

    /// <summary>Saves a copy named "… (Copy)" and returns it.</summary>
    public async Task<Resume> DuplicateAsync(int id)
    {
        Resume source;
        await using (var db = _factory.CreateDbContext())
        {
            var e = await db.Resumes.FindAsync(id) ?? throw new InvalidOperationException($"Resume {id} not found");
            source = MapToModel(e);
        }
        source.Id = 0;
        source.Name = $"{source.Name} (Copy)";
        return await SaveAsync(source);
    }

    private static Resume MapToModel(ResumeEntity e)
    {
        var resume = JsonSerializer.Deserialize<Resume>(e.ContentJson) ?? new Resume();
        resume.Id = e.Id;
        resume.Name = e.Name;
        resume.TargetRole = e.TargetRole;
        resume.TemplateId = e.TemplateId;
        return resume;
    }
}
