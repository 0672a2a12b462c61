using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>Saved snapshots of a resume (before and after tailoring to a job description).</summary>
public class ResumeVersionRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ResumeVersionRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>
    /// A null job description is stored as an empty string. CreatedAt is UTC.
    /// </summary>
    public async Task SaveVersionAsync(int resumeId, string contentJson, string label, string jobDescription, int matchScore)
    {
        await using var db = _factory.CreateDbContext();
        db.ResumeVersions.Add(new ResumeVersionEntity
        {
            ResumeId = resumeId,
            ContentJson = contentJson,
            Label = label,
            JobDescription = jobDescription ?? string.Empty,
            MatchScore = matchScore,
            CreatedAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
    }

    /// <summary>The versions of a resume, newest first.</summary>
    public async Task<IReadOnlyList<ResumeVersionEntity>> GetVersionsForResumeAsync(int resumeId)
    {
        await using var db = _factory.CreateDbContext();
        // Ties on CreatedAt are broken by Id, so versions saved within the same clock tick still
        // come out newest first and in a stable order.
        return await db.ResumeVersions
            .Where(v => v.ResumeId == resumeId)
            .OrderByDescending(v => v.CreatedAt).ThenByDescending(v => v.Id)
            .ToListAsync();
    }
}
