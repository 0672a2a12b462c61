/*
 * Persists and queries per-recipient email send outcomes grouped by campaign id. Each method opens
 * its own short-lived context from the injected factory, so calls share no tracked state.
 * LogBatchAsync writes a whole batch with one save, and the read, count and delete methods all
 * filter on the same campaign id.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

public class EmailSendLogRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public EmailSendLogRepository(IDbContextFactory<TorreTixDbContext> factory)
    {
        _factory = factory;
    }

    public async Task LogBatchAsync(int campaignId, IReadOnlyList<EmailSendResult> results)
    {
        using var db = _factory.CreateDbContext();
        // An empty results list adds no entities, so the save below has nothing to write.
        foreach (var r in results)
        {
            db.EmailSendLogs.Add(new EmailSendLogEntity
            {
                CampaignId     = campaignId,
                RecipientEmail = r.RecipientEmail,
                Subject        = r.Subject,
                IsSuccess      = r.IsSuccess,
                ErrorMessage   = r.ErrorMessage,
                SentAt         = r.SentAt
            });
        }
        // Rows are written by a single save after the loop, not one save per result.
        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<EmailSendLogEntity>> GetByCampaignAsync(int campaignId)
    {
        using var db = _factory.CreateDbContext();
        // Returns newest sends first; an unknown campaign id yields an empty list.
        return await db.EmailSendLogs
            .Where(l => l.CampaignId == campaignId)
            .OrderByDescending(l => l.SentAt)
            .ToListAsync();
    }

    public async Task<int> GetSentCountAsync(int campaignId)
    {
        using var db = _factory.CreateDbContext();
        // Counts only successful sends, so failed rows logged for the same campaign are left out.
        return await db.EmailSendLogs
            .CountAsync(l => l.CampaignId == campaignId && l.IsSuccess);
    }

    public async Task DeleteByCampaignAsync(int campaignId)
    {
        using var db = _factory.CreateDbContext();
        // Rows are loaded into this context first so RemoveRange can mark each tracked entity
        // deleted before the one save.
        var logs = await db.EmailSendLogs
            .Where(l => l.CampaignId == campaignId)
            .ToListAsync();
        db.EmailSendLogs.RemoveRange(logs);
        await db.SaveChangesAsync();
    }
}
