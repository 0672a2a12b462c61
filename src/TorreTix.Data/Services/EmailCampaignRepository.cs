/*
 * Stores email campaigns as entity rows and hands callers EmailCampaign models, converting in both
 * directions through the two mapping methods, with TemplateType kept as an int in the row and as
 * an EmailTemplateType enum in the model. Each method opens its own context from the factory, so
 * returned models are detached copies and changes persist only through SaveAsync. SaveAsync
 * inserts when the model's Id is 0 and otherwise updates the matching row.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>
/// Repository for email campaigns
/// </summary>
public class EmailCampaignRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _contextFactory;

    public EmailCampaignRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _contextFactory = factory;
    }

    /// <summary>
    /// Gets all email campaigns
    /// </summary>
    public async Task<IReadOnlyList<EmailCampaign>> GetAllAsync()
    {
        await using var context = _contextFactory.CreateDbContext();

        // Most recently edited campaigns come first, since ordering is by ModifiedAt rather than
        // creation time.
        var entities = await context.EmailCampaigns
            .OrderByDescending(c => c.ModifiedAt)
            .ToListAsync();

        return entities.Select(MapToModel).ToList();
    }

    /// <summary>
    /// Gets an email campaign by ID
    /// </summary>
    public async Task<EmailCampaign?> GetByIdAsync(int id)
    {
        await using var context = _contextFactory.CreateDbContext();

        var entity = await context.EmailCampaigns.FindAsync(id);
        // A missing Id yields null rather than an exception.
        return entity is null ? null : MapToModel(entity);
    }

    /// <summary>
    /// Saves an email campaign (creates new or updates existing)
    /// </summary>
    /// <param name="campaign">Campaign to save</param>
    /// <returns>Updated campaign ID</returns>
    public async Task<int> SaveAsync(EmailCampaign campaign)
    {
        await using var context = _contextFactory.CreateDbContext();

        if (campaign.Id == 0)
        {
            // Insert new
            var entity = MapToEntity(campaign);
            // Both timestamps replace whatever the model carried; they come from two separate
            // UtcNow reads, so they can differ by a few ticks.
            entity.CreatedAt = DateTime.UtcNow;
            entity.ModifiedAt = DateTime.UtcNow;
            context.EmailCampaigns.Add(entity);
            await context.SaveChangesAsync();

            // The key assigned on insert is written back to the caller's model, so a second
            // SaveAsync with the same object updates instead of inserting again.
            campaign.Id = entity.Id;
            return entity.Id;
        }
        else
        {
            // Update existing
            var existing = await context.EmailCampaigns.FindAsync(campaign.Id);
            // An unknown Id saves nothing and returns 0, the same value that marks an unsaved
            // model.
            if (existing is null)
                return 0;

            // CreatedAt is not copied, so the original creation time is kept; the score fields are
            // copied as given.
            existing.Name = campaign.Name;
            existing.FromName = campaign.FromName;
            existing.FromEmail = campaign.FromEmail;
            existing.SubjectLine = campaign.SubjectLine;
            existing.BodyContent = campaign.BodyContent;
            existing.TemplateType = (int)campaign.TemplateType;
            existing.ModifiedAt = DateTime.UtcNow;
            existing.DeliverabilityScore = campaign.DeliverabilityScore;
            existing.LastScoredAt = campaign.LastScoredAt;

            await context.SaveChangesAsync();
            return existing.Id;
        }
    }

    /// <summary>
    /// Deletes an email campaign
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        await using var context = _contextFactory.CreateDbContext();

        var entity = await context.EmailCampaigns.FindAsync(id);
        // Deleting an unknown Id does nothing.
        if (entity is not null)
        {
            context.EmailCampaigns.Remove(entity);
            await context.SaveChangesAsync();
        }
    }

    // ---- Mapping ----

    private static EmailCampaign MapToModel(EmailCampaignEntity entity) => new()
    {
        Id = entity.Id,
        Name = entity.Name,
        FromName = entity.FromName,
        FromEmail = entity.FromEmail,
        SubjectLine = entity.SubjectLine,
        BodyContent = entity.BodyContent,
        TemplateType = (EmailTemplateType)entity.TemplateType,
        CreatedAt = entity.CreatedAt,
        ModifiedAt = entity.ModifiedAt,
        DeliverabilityScore = entity.DeliverabilityScore,
        LastScoredAt = entity.LastScoredAt
    };

    /// <summary>
    /// Also copies Id and both timestamps, though SaveAsync calls this only for new campaigns and
    /// then overwrites the timestamps. The cast to int here and back in MapToModel keeps the
    /// numeric value, so an int with no named enum member survives the round trip unchanged.
    /// </summary>
    private static EmailCampaignEntity MapToEntity(EmailCampaign campaign) => new()
    {
        Id = campaign.Id,
        Name = campaign.Name,
        FromName = campaign.FromName,
        FromEmail = campaign.FromEmail,
        SubjectLine = campaign.SubjectLine,
        BodyContent = campaign.BodyContent,
        TemplateType = (int)campaign.TemplateType,
        CreatedAt = campaign.CreatedAt,
        ModifiedAt = campaign.ModifiedAt,
        DeliverabilityScore = campaign.DeliverabilityScore,
        LastScoredAt = campaign.LastScoredAt
    };
}
