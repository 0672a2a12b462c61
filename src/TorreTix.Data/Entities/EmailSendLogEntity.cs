/*
 * One row per attempted send of a campaign to one recipient, holding the outcome and any error
 * text; the CampaignId index serves per-campaign log queries.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(CampaignId))]
public class EmailSendLogEntity
{
    [Key]
    public int Id { get; set; }

    public int CampaignId { get; set; }

    [MaxLength(320)]
    public string RecipientEmail { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public bool IsSuccess { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime SentAt { get; set; }
}
