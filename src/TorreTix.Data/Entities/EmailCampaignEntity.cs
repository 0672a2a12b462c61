/*
 * Entity Framework Core row for an email campaign: sender name and address, subject and body text,
 * a template kind stored as a number, timestamps and an optional deliverability score.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class EmailCampaignEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(256)]
    public string FromName { get; set; } = string.Empty;

    [MaxLength(256)]
    public string FromEmail { get; set; } = string.Empty;

    /// <summary>Subject line, may contain spintax.</summary>
    public string SubjectLine { get; set; } = string.Empty;

    /// <summary>Body, may contain spintax.</summary>
    public string BodyContent { get; set; } = string.Empty;

    /// <summary>Core <c>EmailTemplateType</c> stored as its number.</summary>
    public int TemplateType { get; set; }

    /// <summary>
    /// These have no default, so they stay at DateTime.MinValue unless the caller sets them.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }

    /// <summary>
    /// Null in both means no score has been recorded.
    /// </summary>
    public int? DeliverabilityScore { get; set; }
    public DateTime? LastScoredAt { get; set; }
}
