/*
 * Entity Framework Core row for a subscribed RSS feed and its items: URL (indexed), folder,
 * refresh interval in minutes and health tracking.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(Url))]
public class RssFeedEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(512)]
    public string Title { get; set; } = string.Empty;

    [Required, MaxLength(2048)]
    public string Url { get; set; } = string.Empty;

    [MaxLength(128)]
    public string FolderName { get; set; } = "Uncategorized";

    /// <summary>
    /// LastFetched has no default, so a new feed starts at DateTime.MinValue, older than any real
    /// fetch.
    /// </summary>
    public DateTime LastFetched { get; set; }
    public int RefreshIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// A new feed starts healthy with zero failures and no error text.
    /// </summary>
    public bool IsHealthy { get; set; } = true;
    public int FailCount { get; set; }
    public string? ErrorMessage { get; set; }

    public bool IsBuiltIn { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public List<RssFeedItemEntity> Items { get; set; } = [];
}
