/*
 * Maps an EF Core table caching cleaned content, title and author fetched for a URL, with fetch
 * and expiry times.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>
/// The unique index allows at most one cached row per Url.
/// </summary>
[Index(nameof(Url), IsUnique = true)]
public class ContentCacheEntity
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(2048)]
    public string Url { get; set; } = string.Empty;

    [MaxLength(64)]
    public string SourceType { get; set; } = string.Empty;

    public string? CleanedContent { get; set; }

    [MaxLength(1024)]
    public string? Title { get; set; }

    [MaxLength(256)]
    public string? Author { get; set; }

    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;

    public DateTime ExpiresAt { get; set; }
}
