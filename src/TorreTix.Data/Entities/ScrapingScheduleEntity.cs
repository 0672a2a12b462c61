using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>A set of URLs to re-scrape every <see cref="IntervalMinutes"/>, with change alerts.</summary>
public class ScrapingScheduleEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    /// <summary>URLs as a JSON string array.</summary>
    public string Urls { get; set; } = "[]";

    /// <summary>
    /// Defaults to every 60 minutes. Scraping is enabled on creation.
    /// </summary>
    public int IntervalMinutes { get; set; } = 60;
    public bool IsEnabled { get; set; } = true;

    [MaxLength(320)]
    public string AlertEmail { get; set; } = string.Empty;

    /// <summary>
    /// In percent, so 5 means a 5% change. Alerts start disabled.
    /// </summary>
    public double AlertChangedThresholdPercent { get; set; } = 5;
    public bool AlertsEnabled { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
